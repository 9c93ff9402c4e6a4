// Stands in for the host program's plug-in API (Brarovo.Front.Api): what the host exposes to a plug-in.
using System;
using System.Globalization;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    /// <summary>The plug-in's door to the host. Behind it sits <see cref="PlainHost"/>; <see cref="Reset"/> puts a fresh one in place.</summary>
    public static class PluginContext
    {
        public static PlainHost Host { get; private set; } = new PlainHost();
        public static PlainHost Reset() => Host = new PlainHost();

        public static IHostLog Log => Host;
        public static IHostOperations Operations => Host;
        public static IHostNotifications Notifications => Host;
        public static IHostIntegration Integration => Host;
        public static void Shutdown(string message) => Host.Shutdown(message);
    }

    /// <summary>The class a host creates from a plug-in assembly.</summary>
    public interface IFrontPlugin : IDisposable { }

    public interface IHostLog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IHostNotifications
    {
        IObservable<(CultureInfo Culture, CultureInfo UICulture)> CurrentCultureChanged { get; }
    }

    public interface IHostIntegration
    {
        string GetDataStorageDirectoryPath();
        string GetConfigsDirectoryPath();
        string GetApplicationVersion();
    }

    public interface IHostOperations
    {
        IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory);
        HostTerminalSettings GetHostTerminalSettings();
        ICashRegisterInfo GetCashRegisterInfoById(Guid id);
        void AddNotificationMessage(string message, string sender, TimeSpan? timeout = null);
        void AddErrorMessage(string message, string sender, TimeSpan? timeout = null);
        (Guid, IDisposable) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled,
            Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))> callback, string iconGeometry = null);
        IPrinterQueueRef TryGetReceiptChequePrinter(bool checkIsConfigured = false);
        bool Print(IPrinterQueueRef printer, Document document, bool checkIsCompleted = false);
        Document GetReportMarkupById(string reportId, ICashRegisterInfo cashRegister);
        ITerminalsGroup GetHostTerminalsGroup();
        void OpenCashDrawer(IPrinterQueueRef printer);
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister);
        IRestaurant GetHostRestaurant();
        ITerminal GetHostTerminal();
    }

    public sealed class HostTerminalSettings
    {
        public HostTerminalSettings(CultureInfo culture, CultureInfo uiCulture) { Culture = culture; UICulture = uiCulture; }
        public CultureInfo Culture { get; }
        public CultureInfo UICulture { get; }
    }

    /// <summary>The host's order operations, as handed to a cash register.</summary>
    public interface IOperationService
    {
        IOrder TryGetOrderById(Guid orderId);
    }
}
