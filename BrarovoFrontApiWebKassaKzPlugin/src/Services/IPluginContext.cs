/*
 * Declares every call the plug-in makes to its host. It covers cash register lookup, on-screen
 * notifications and errors, payment-screen buttons, receipt printing and report markup, the cash
 * drawer, the cafe session, the restaurant and terminal identity, and the host's directories and
 * version.
 */
namespace Brarovo.Front.Api.WebKassaKzPlugin.Services
{
    using System;
    using Brarovo.Front.Api.Data.Device;
    using Brarovo.Front.Api.Data.Organization;
    using Brarovo.Front.Api.Data.Orders;
    using Brarovo.Front.Api.Data.Print;
    using Brarovo.Front.Api.UI;

    /// <summary>
    /// Доступ к хосту, через который идут все обращения плагина к PluginContext.
    /// </summary>
    internal interface IPluginContext
    {
        ICashRegisterInfo GetCashRegisterInfoById(Guid id);

        void AddNotificationMessage(string message, string sender, TimeSpan? timeout = null);

        void AddErrorMessage(string message, string sender, TimeSpan? timeout = null);

        /// <summary>
        /// Returns the new button's id with a disposable handle. The callback's inner tuple carries
        /// the button's id, caption, checked flag and icon geometry, in the order
        /// PlainHost.PressButton fills it.
        /// </summary>
        ValueTuple<Guid, IDisposable> AddButtonToPaymentScreen(
            string caption,
            bool isChecked,
            bool isEnabled,
            Action<ValueTuple<IOrder, IOperationService, IViewManager, ValueTuple<Guid, string, bool, string>>> callback,
            string iconGeometry = null);

        IPrinterQueueRef TryGetReceiptChequePrinter(bool checkIsConfigured = false);

        bool Print(IPrinterQueueRef printer, Document document, bool checkIsCompleted = false);

        Document GetReportMarkupById(string reportId, ICashRegisterInfo cashRegister);

        ITerminalsGroup GetHostTerminalsGroup();

        void OpenCashDrawer(IPrinterQueueRef printer);

        ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister);

        IRestaurant GetHostRestaurant();

        ITerminal GetHostTerminal();

        string GetDataStorageDirectoryPath();

        string GetConfigsDirectoryPath();

        string GetApplicationVersion();
    }
}
