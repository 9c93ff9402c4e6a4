// Stands in for the host program's plug-in API (Brarovo.Front.Api): cash register drivers.
using System;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.Devices
{
    /// <summary>Creates cash registers of one kind; a plug-in registers it with the host.</summary>
    public interface ICashRegisterFactory
    {
        string CodeName { get; }
        string FactoryCode { get; }
        string Description { get; }
        DeviceSettings DefaultDeviceSettings { get; }
        ICashRegister Create(Guid deviceId, CashRegisterSettings settings);
    }

    public interface ICashRegister : IDisposable
    {
        Guid DeviceId { get; }
        string DeviceName { get; }
        DeviceInfo GetDeviceInfo();
        void Start();
        void Stop();
        void Setup(DeviceSettings newSettings);
        void RemoveDevice();
        CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context, IOperationService operationService);
        CashRegisterResult GetCashRegisterData();
        CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager);
        CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task);
        CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult PrintText(PrintTextTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager);
        void OpenDrawer(IUser cashier, IViewManager viewManager);
        bool IsDrawerOpened();
        QueryInfoResult GetQueryInfo();
        DirectIoResult DirectIo(DirectIoTask task, IUser cashier, IViewManager viewManager);
        CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager);
        void CustomerDisplayIdle(TimeSpan timeToIdle);
        void CustomerDisplayText(CustomerDisplayTextTask task);
        CashRegisterDriverParameters GetCashRegisterDriverParameters();
    }
}
