// Stand-in for the host's order model (Brarovo.CashServer.Services.Data.Orders): orders, order items, bonus items, close info.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.CashServer.Services.Data.Discounts;
using Brarovo.CashServer.Services.Data.LockInfo;
using Brarovo.CashServer.Services.Data.PriceList;
using Brarovo.CashServer.Services.EntityBuilders.Orders;

namespace Brarovo.CashServer.Services.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Active,
        Bill,
        Closed,
        Deleted
    }

    public interface IRestaurantSection
    {
        Guid Id { get; }

        string Name { get; }
    }

    public interface ITable
    {
        Guid Id { get; }

        int Num { get; }

        IRestaurantSection Section { get; }
    }

    public interface IGuest
    {
        Guid Id { get; }

        string Name { get; }
    }

    /// <summary>The tables of an order; the first one is the order's main table.</summary>
    public sealed class TablesCollection : List<ITable>
    {
        public TablesCollection()
        {
        }

        public TablesCollection(IEnumerable<ITable> tables)
            : base(tables)
        {
        }

        public ITable First => Count == 0 ? null : this[0];
    }

    /// <summary>Who closed the order and when.</summary>
    public interface IOrderCloseInfo
    {
        DateTime CloseTime { get; }

        IUser Cashier { get; }
    }

    /// <summary>The group (parent) order an order was split from.</summary>
    public interface IGroupOrderInfo
    {
        Guid OrderId { get; }
    }

    /// <summary>What the cashier chose when closing the order.</summary>
    public interface IOrderCloseParameters
    {
        IUser Cashier { get; }
    }

    /// <summary>An item (line) of an order.</summary>
    public interface IOrderEntry
    {
        Guid Id { get; }

        IProduct Dish { get; }

        IProductCategory Category { get; }

        decimal Amount { get; }

        bool Deleted { get; }
    }

    /// <summary>A product (dish) line of an order.</summary>
    public interface IDishOrderEntry : IOrderEntry
    {
        /// <summary>Modifiers and other lines included into this one.</summary>
        IReadOnlyList<IDishOrderEntry> Children { get; }
    }

    public interface IRootOrderItem : IDishOrderEntry
    {
        DateTime? PrintTime { get; }
    }

    public interface IOrderItemComment
    {
        string Comment { get; }
    }

    public interface ICookingOrderItem : IRootOrderItem
    {
        IOrderItemComment Comment { get; }
    }

    /// <summary>Data a service order item (top-up and the like) carries for its processor.</summary>
    public interface IServiceOrderItemData
    {
        IServiceOrderItemData Clone();
    }

    /// <summary>A service line of an order, processed by a <see cref="ServiceOrderItemProcessor{TData,TTransaction}"/>.</summary>
    public interface IServiceOrderItem : IOrderEntry
    {
        IPaymentSystem PaymentSystem { get; }

        IServiceOrderItemData Data { get; }
    }

    /// <summary>An order as read by everyone.</summary>
    public interface IBaseOrder
    {
        Guid Id { get; }

        int Number { get; }

        OrderStatus Status { get; }

        DateTime OpenTime { get; }

        DateTime? PrechequeTime { get; }

        int InitialGuestsAmount { get; }

        string OriginName { get; }

        IUser Waiter { get; }

        IRestaurantSection RestaurantSection { get; }

        IClientPriceCategory PriceCategory { get; }

        TablesCollection Tables { get; }

        IReadOnlyList<IGuest> Guests { get; }

        IReadOnlyList<int> FiscalChequeNumbers { get; }

        IOrderCloseInfo CloseInfo { get; }

        IGroupOrderInfo GroupOrderInfo { get; }

        IReadOnlyList<IOrderEntry> Items { get; }

        IEnumerable<IPaymentItem> Payments { get; }

        IEnumerable<BaseBonusItem> BonusItems { get; }

        IDiscountsContainer Discounts { get; }
    }

    /// <summary>An order kept by the front (the saved state).</summary>
    public interface IBaseOrderEntity : IBaseOrder
    {
        /// <summary>The order's builder for changes.</summary>
        IBaseOrderBuilder Builder { get; }

        IBaseOrderBuilder CreateBuilder();

        void Save(ILockedObjectsToken token);
    }

    /// <summary>A common (table or fast food) order.</summary>
    public interface ICommonOrder : IBaseOrder
    {
        bool IsFastFood { get; }

        bool IsBanquet { get; }
    }

    /// <summary>
    /// A bonus item of an order (a loyalty card attached to it). The host processes the bonus items
    /// when the order closes and cancels them on storno.
    /// </summary>
    public abstract class BaseBonusItem
    {
        public abstract string Name { get; }

        /// <summary>False for a bonus the cashier may not remove from the order.</summary>
        public bool AllowDelete { get; set; } = true;

        /// <summary>Called by the host when the bonus is removed from the order.</summary>
        public virtual void OnRemove(Guid orderId)
        {
        }

        public abstract void Process(IBaseOrder order, IOrderCloseParameters closeParameters);

        public abstract void Cancel(IBaseOrder order);

        public virtual bool Validate(decimal sum)
        {
            return sum >= 0;
        }
    }

    /// <summary>A registered service-order-item processor as the host calls it, whatever its data and transaction types.</summary>
    public interface IServiceOrderItemProcessor
    {
        void ValidateOrder(IProduct dish, IBaseOrder order);

        ICheque Process(IServiceOrderItem orderItem, IBaseOrder order, IOrderPrices orderPrices, Guid? sessionId, out CardTransaction transaction);

        void Cancel(IServiceOrderItem orderItem, CardTransaction transaction, Guid orderId, IOrderPrices orderPrices, Guid? sessionId);
    }

    /// <summary>
    /// Processes a service order item (a top-up and the like) when its order is paid, and cancels it
    /// on storno. The host calls <see cref="Process"/> and <see cref="Cancel"/>.
    /// </summary>
    public abstract class ServiceOrderItemProcessor<TData, TTransaction> : IServiceOrderItemProcessor
        where TData : class, IServiceOrderItemData
        where TTransaction : CardTransaction
    {
        public virtual void ValidateOrder(IProduct dish, IBaseOrder order)
        {
            if (dish == null)
            {
                throw new ArgumentNullException(nameof(dish));
            }

            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }
        }

        /// <summary>Runs the item's transaction; returns the cheque printed for it.</summary>
        public ICheque Process(IServiceOrderItem orderItem, IBaseOrder order, IOrderPrices orderPrices, Guid? sessionId, out TTransaction transaction)
        {
            var data = (TData)orderItem.Data;
            transaction = CreateTransaction(orderItem, data, orderPrices, sessionId);
            transaction.OrderId = order.Id;
            return PerformTransaction(orderItem, transaction, data, order, orderPrices);
        }

        /// <summary>Cancels the transaction made by <see cref="Process"/>.</summary>
        public void Cancel(IServiceOrderItem orderItem, TTransaction transaction, Guid orderId, IOrderPrices orderPrices, Guid? sessionId)
        {
            var data = (TData)orderItem.Data;
            var cancelTransaction = CreateCancelTransaction(orderItem, data, orderPrices, sessionId);
            cancelTransaction.OrderId = orderId;
            cancelTransaction.OriginalTransactionId = transaction?.Id;
            PerformCancelTransaction(transaction, data, orderId, cancelTransaction);
        }

        ICheque IServiceOrderItemProcessor.Process(IServiceOrderItem orderItem, IBaseOrder order, IOrderPrices orderPrices, Guid? sessionId, out CardTransaction transaction)
        {
            TTransaction typed;
            var cheque = Process(orderItem, order, orderPrices, sessionId, out typed);
            transaction = typed;
            return cheque;
        }

        void IServiceOrderItemProcessor.Cancel(IServiceOrderItem orderItem, CardTransaction transaction, Guid orderId, IOrderPrices orderPrices, Guid? sessionId)
        {
            Cancel(orderItem, (TTransaction)transaction, orderId, orderPrices, sessionId);
        }

        protected abstract TTransaction CreateTransaction(IServiceOrderItem orderItem, TData data, IOrderPrices orderPrices, Guid? sessionId);

        protected abstract ICheque PerformTransaction(IServiceOrderItem orderItem, TTransaction transaction, TData data, IBaseOrder order, IOrderPrices orderPrices);

        protected abstract TTransaction CreateCancelTransaction(IServiceOrderItem orderItem, TData data, IOrderPrices orderPrices, Guid? sessionId);

        protected abstract void PerformCancelTransaction(TTransaction transaction, TData data, Guid orderId, TTransaction cancelTransaction);
    }
}
