/*
 * Implements IPluginContext by forwarding each call, unchanged, to the static PluginContext. Most
 * members go to PluginContext.Operations, and the file-system path and version members go to
 * PluginContext.Integration. EntryPoint registers it as a singleton, so services depend on the
 * interface rather than on the static host API.
 */
namespace Brarovo.Front.Api.WebKassaKzPlugin.Services
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using Brarovo.Front.Api.Data.Device;
    using Brarovo.Front.Api.Data.Organization;
    using Brarovo.Front.Api.Data.Orders;
    using Brarovo.Front.Api.Data.Print;
    using Brarovo.Front.Api.UI;

    /// <summary>
    /// Адаптер к PluginContext.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal sealed class PluginContextAdapter : IPluginContext
    {
        // === Чтения состояния ===
        public ICashRegisterInfo GetCashRegisterInfoById(Guid id)
            => PluginContext.Operations.GetCashRegisterInfoById(id);

        // === Нотификации ===
        public void AddNotificationMessage(string message, string sender, TimeSpan? timeout = null)
            => PluginContext.Operations.AddNotificationMessage(message, sender, timeout);

        /// <summary>
        /// Passes message, sender and the optional timeout through unchanged, null included. Any
        /// defaulting is left to the host call.
        /// </summary>
        public void AddErrorMessage(string message, string sender, TimeSpan? timeout = null)
            => PluginContext.Operations.AddErrorMessage(message, sender, timeout);

        // === Кнопка на экран проведения оплаты ===
        public ValueTuple<Guid, IDisposable> AddButtonToPaymentScreen(
            string caption,
            bool isChecked,
            bool isEnabled,
            Action<ValueTuple<IOrder, IOperationService, IViewManager, ValueTuple<Guid, string, bool, string>>> callback,
            string iconGeometry = null)
            => PluginContext.Operations.AddButtonToPaymentScreen(caption, isChecked, isEnabled, callback, iconGeometry);

        // === Принтеры ===
        public IPrinterQueueRef TryGetReceiptChequePrinter(bool checkIsConfigured = false)
            => PluginContext.Operations.TryGetReceiptChequePrinter(checkIsConfigured);

        /// <summary>
        /// Returns the host's result as is. checkIsCompleted is forwarded unchanged, so what it
        /// means is decided by the host call.
        /// </summary>
        public bool Print(IPrinterQueueRef printer, Document document, bool checkIsCompleted = false)
            => PluginContext.Operations.Print(printer, document, checkIsCompleted);

        // === Z-/X-отчёты ===
        public Document GetReportMarkupById(string reportId, ICashRegisterInfo cashRegister)
            => PluginContext.Operations.GetReportMarkupById(reportId, cashRegister);

        // === Группа терминала ===
        public ITerminalsGroup GetHostTerminalsGroup()
            => PluginContext.Operations.GetHostTerminalsGroup();

        // === Денежный ящик ===
        public void OpenCashDrawer(IPrinterQueueRef printer)
            => PluginContext.Operations.OpenCashDrawer(printer);

        // === Сессии ===
        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister)
            => PluginContext.Operations.TryGetCafeSessionByCashRegister(cashRegister);

        // === Терминал/ресторан хоста ===
        public IRestaurant GetHostRestaurant()
            => PluginContext.Operations.GetHostRestaurant();

        /// <summary>
        /// Returns whatever terminal object the host call gives back. No caching or conversion
        /// happens here.
        /// </summary>
        public ITerminal GetHostTerminal()
            => PluginContext.Operations.GetHostTerminal();

        // === FS-пути (через PluginContext.Integration, а не .Operations) ===
        public string GetDataStorageDirectoryPath() => PluginContext.Integration.GetDataStorageDirectoryPath();
        /// <summary>
        /// Reads from PluginContext.Integration, like the data storage path above it, not from
        /// Operations.
        /// </summary>
        public string GetConfigsDirectoryPath() => PluginContext.Integration.GetConfigsDirectoryPath();
        /// <summary>
        /// Returns the application version string exactly as the host call supplies it.
        /// </summary>
        public string GetApplicationVersion() => PluginContext.Integration.GetApplicationVersion();
    }
}
