// Stands in for the host program's plug-in API (Brarovo.Front.Api): orders, payments, cafe sessions.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Payments;

namespace Brarovo.Front.Api.Data.Orders
{
    public enum PaymentStatus { New, Processed, Storned, Cancelled, Deleted }

    public interface IOrder
    {
        Guid? StornedOrderId { get; }
        Guid? GroupOrderId { get; }
        IList<OrderPayment> Payments { get; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid? StornedOrderId { get; set; }
        public Guid? GroupOrderId { get; set; }
        public IList<OrderPayment> Payments { get; set; } = new List<OrderPayment>();
    }

    /// <summary>A payment of an order (IsPrepay marks a prepayment).</summary>
    public class OrderPayment
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public decimal Sum { get; set; }
        public PaymentType Type { get; set; }
        public bool IsPrepay { get; set; }
        public PaymentStatus Status { get; set; }
    }

    /// <summary>Where a cash register operation saves its data for the host.</summary>
    public interface IOperationDataContext
    {
        void SetCustomData(string data);
    }

    public interface ICafeSession { }

    public class CafeSession : ICafeSession { }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Card }

    public class PaymentType
    {
        public PaymentTypeKind Kind { get; set; }
        public bool PrintCheque { get; set; } = true;
    }
}
