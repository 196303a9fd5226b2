// Stand-in for the host's payment model (Brarovo.CashServer.Services.Data): payment types, payment systems, payment items and the card payment pipeline.
using System;
using System.Collections.Generic;
using Brarovo.CashServer.Services.Data.LockInfo;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.Data.Payment;
using Brarovo.CashServer.Services.EntityBuilders.Orders;
using Brarovo.Framework.Common.XmlSerialization.DeserializationContexts;
using log4net;

namespace Brarovo.CashServer.Services.Data
{
    /// <summary>Names under which the host knows the external payment systems.</summary>
    public static class PaymentSystemNames
    {
        public const string JalneLio = "jalneLio";
    }

    public interface IPaymentSystem
    {
        Guid Id { get; }

        string Name { get; }

        IProduct ReplenishProduct { get; }

        IReadOnlyCollection<IProduct> ActivationProducts { get; }
    }

    public interface IPaymentType
    {
        Guid Id { get; }

        string Name { get; }

        /// <summary>False for a type that closes the order (no other payments may be combined with it).</summary>
        bool Combinable { get; }

        bool IsIncompatibleWithProduct(IProduct product);
    }

    public interface INonCashPaymentType : IPaymentType
    {
        IPaymentSystem PaymentSystem { get; }

        string JalneLioPaymentCode { get; }
    }

    public interface ICashPaymentType : IPaymentType
    {
    }

    /// <summary>A payment type set up on the front over a base payment type.</summary>
    public interface IConfigurablePaymentType : IPaymentType
    {
        IPaymentType BasePaymentType { get; }
    }

    /// <summary>A plain payment system: the replenishment and activation products of an external system.</summary>
    public sealed class PaymentSystem : IPaymentSystem
    {
        public PaymentSystem(Guid id, string name, IProduct replenishProduct, IReadOnlyCollection<IProduct> activationProducts)
        {
            Id = id;
            Name = name;
            ReplenishProduct = replenishProduct;
            ActivationProducts = activationProducts;
        }

        public Guid Id { get; }

        public string Name { get; }

        public IProduct ReplenishProduct { get; }

        public IReadOnlyCollection<IProduct> ActivationProducts { get; }
    }

    /// <summary>A payment type set up on the front over a base type (e.g. bonuses paid as a named type).</summary>
    public sealed class ConfigurablePaymentType : IConfigurablePaymentType
    {
        public ConfigurablePaymentType(Guid id, string name, IPaymentType basePaymentType)
        {
            Id = id;
            Name = name;
            BasePaymentType = basePaymentType;
        }

        public Guid Id { get; }

        public string Name { get; }

        public IPaymentType BasePaymentType { get; }

        public bool Combinable { get; set; } = true;

        public bool IsIncompatibleWithProduct(IProduct product)
        {
            return BasePaymentType.IsIncompatibleWithProduct(product);
        }
    }

    /// <summary>Finds the front's payment types for references read from office data.</summary>
    public static class PaymentType
    {
        /// <summary>The payment type with the referenced id among the server entities, or null.</summary>
        public static IPaymentType GetPaymentTypeFor(Brarovo.Data.EntityRef paymentType, IDeserializationContext cache)
        {
            return paymentType == null ? null : ServiceFactory.Instance.ServerEntities.TryGet<IPaymentType>(paymentType.Id);
        }
    }

    /// <summary>Cash.</summary>
    public sealed class CashPaymentType : ICashPaymentType
    {
        public CashPaymentType(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; }

        public string Name { get; }

        public bool Combinable { get; set; } = true;

        public bool IsIncompatibleWithProduct(IProduct product)
        {
            return false;
        }
    }

    /// <summary>
    /// A non-cash payment type. External payment systems register their own payment logic under their
    /// system name; a type whose payment system has that name creates its items through it.
    /// </summary>
    public class NonCashPaymentType : INonCashPaymentType
    {
        private static readonly Dictionary<string, IExternalNonCashPaymentType> ExternalTypes =
            new Dictionary<string, IExternalNonCashPaymentType>(StringComparer.OrdinalIgnoreCase);

        private readonly HashSet<Guid> incompatibleProducts = new HashSet<Guid>();

        public NonCashPaymentType(Guid id, string name, IPaymentSystem paymentSystem, string jalneLioPaymentCode = null)
        {
            Id = id;
            Name = name;
            PaymentSystem = paymentSystem;
            JalneLioPaymentCode = jalneLioPaymentCode;
        }

        public Guid Id { get; }

        public string Name { get; }

        public IPaymentSystem PaymentSystem { get; }

        public string JalneLioPaymentCode { get; set; }

        public bool Combinable { get; set; } = true;

        /// <summary>Copies of the cheque printed for a payment of this type.</summary>
        public int ChecksNumber { get; set; } = 1;

        /// <summary>The departments the type is limited to; null for all of them.</summary>
        public ICollection<Guid> DepartmentIds { get; set; }

        /// <summary>The registered external logic for this type's payment system, or null.</summary>
        public IExternalNonCashPaymentType External => GetExternalPaymentType(PaymentSystem?.Name);

        public static void RegisterExternalPaymentType(string paymentSystemName, IExternalNonCashPaymentType externalPaymentType)
        {
            if (paymentSystemName == null)
            {
                throw new ArgumentNullException(nameof(paymentSystemName));
            }

            ExternalTypes[paymentSystemName] = externalPaymentType ?? throw new ArgumentNullException(nameof(externalPaymentType));
        }

        public static IExternalNonCashPaymentType GetExternalPaymentType(string paymentSystemName)
        {
            IExternalNonCashPaymentType result;
            return paymentSystemName != null && ExternalTypes.TryGetValue(paymentSystemName, out result) ? result : null;
        }

        /// <summary>Creates a payment item of this type through the registered external logic.</summary>
        public IPaymentItem CreatePaymentItem(Guid id)
        {
            var external = External ?? throw new InvalidOperationException("No external payment type is registered for " + PaymentSystem?.Name);
            return external.CreatePaymentItem(id, this);
        }

        public void AddIncompatibleProduct(IProduct product)
        {
            incompatibleProducts.Add(product.Id);
        }

        public bool IsIncompatibleWithProduct(IProduct product)
        {
            return product != null && incompatibleProducts.Contains(product.Id);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public enum PaymentItemStatus
    {
        New,
        Using,
        Processed,
        Charged,
        Storned,
        Cancelled
    }

    /// <summary>The path along which a payment item was created.</summary>
    public enum PaymentCreationPath
    {
        Manual,
        CardSlide,
        Delivery,
        Pickup
    }

    public interface IPaymentItem
    {
        Guid Id { get; }

        IPaymentType Type { get; }

        /// <summary>The non-configurable type under <see cref="Type"/>.</summary>
        IPaymentType BaseType { get; }

        decimal Sum { get; set; }

        PaymentItemStatus Status { get; }

        bool IsExternal { get; set; }

        /// <summary>A prepayment (made before the bill, e.g. for a delivery).</summary>
        bool Prepay { get; }

        string Comment { get; }
    }

    /// <summary>A plain payment item (cash and the like).</summary>
    public class PaymentItem : IPaymentItem
    {
        public PaymentItem(Guid id, IPaymentType type, decimal sum)
        {
            Id = id;
            Type = type;
            Sum = sum;
        }

        public Guid Id { get; }

        public IPaymentType Type { get; }

        public IPaymentType BaseType => (Type as IConfigurablePaymentType)?.BasePaymentType ?? Type;

        public decimal Sum { get; set; }

        public PaymentItemStatus Status { get; set; }

        public bool IsExternal { get; set; }

        public bool Prepay { get; set; }

        public string Comment { get; set; }
    }

    public enum CardTransactionType
    {
        Payment,
        Storno,
        Cancel,
        Reservation,
        CancelReservation
    }

    /// <summary>A transaction of a card payment system.</summary>
    public abstract class CardTransaction
    {
        protected CardTransaction(DateTime time, IPaymentSystem paymentSystem, CardTransactionType type, Guid? sessionId, decimal sum, string cardNumber)
        {
            Id = Guid.NewGuid();
            Time = time;
            PaymentSystem = paymentSystem;
            Type = type;
            SessionId = sessionId;
            Sum = sum;
            CardNumber = cardNumber;
        }

        public Guid Id { get; }

        public DateTime Time { get; }

        public IPaymentSystem PaymentSystem { get; }

        public CardTransactionType Type { get; }

        public Guid? SessionId { get; }

        public decimal Sum { get; }

        public string CardNumber { get; }

        /// <summary>The order the transaction belongs to; set by the host when it runs the transaction.</summary>
        public Guid OrderId { get; set; }

        /// <summary>For storno and cancel transactions: the id of the transaction they reverse.</summary>
        public Guid? OriginalTransactionId { get; set; }
    }

    /// <summary>The record of a payment the host keeps with the closed order.</summary>
    public interface IOrderPaymentTransaction
    {
        Guid PaymentItemId { get; }

        decimal Sum { get; }
    }

    /// <summary>The record of a card payment, completed by the payment item.</summary>
    public sealed class CardOrderTransaction : IOrderPaymentTransaction
    {
        public CardOrderTransaction(Guid paymentItemId, decimal sum)
        {
            PaymentItemId = paymentItemId;
            Sum = sum;
        }

        public Guid PaymentItemId { get; }

        public decimal Sum { get; }

        public string CardNumber { get; set; }

        public string CardTypeName { get; set; }

        public string CardOwnerCompany { get; set; }
    }

    /// <summary>Saves the orders changed while a payment is processed.</summary>
    public interface IOrderMultiSaver
    {
        void Save(IBaseOrderBuilder orderBuilder);
    }

    /// <summary>A card payment item as the host runs it, whatever its transaction type.</summary>
    public interface ICardPaymentItem : IPaymentItem
    {
        string ValidateSum(IBaseOrder order, decimal newSum);

        void Process(IBaseOrderBuilder orderBuilder, ILockedObjectsToken token, ICafeSession cafeSession, IUser cashier, IOrderMultiSaver orderSaver, Action<string> changeProgressBarMessage = null);

        IOrderPaymentTransaction Complete();

        void Storno(IBaseOrder order, ICafeSession cafeSession, IUser cashier, Action<string> changeProgressBarMessage = null);
    }

    /// <summary>
    /// A payment item of a card payment system. The host runs its pipeline: <see cref="ValidateSum"/>,
    /// <see cref="Process"/> (create and perform the transaction), <see cref="Complete"/> when the order
    /// closes, <see cref="Storno"/> and <see cref="Cancel"/>.
    /// </summary>
    public abstract class CardPaymentItem<TTransaction> : ICardPaymentItem
        where TTransaction : CardTransaction
    {
        private static readonly ILog StaticLog = LogManager.GetLogger(typeof(CardPaymentItem<TTransaction>));

        protected CardPaymentItem()
        {
        }

        protected CardPaymentItem(Guid id, IPaymentType type, decimal sum, TTransaction transaction)
        {
            Id = id;
            Type = type;
            Sum = sum;
            Transaction = transaction;
        }

        protected static ILog Log => StaticLog;

        public Guid Id { get; private set; }

        public IPaymentType Type { get; private set; }

        public IPaymentType BaseType => (Type as IConfigurablePaymentType)?.BasePaymentType ?? Type;

        /// <summary>The non-cash type of the item (the base type of a configurable type).</summary>
        public INonCashPaymentType NonCashType => BaseType as INonCashPaymentType;

        public decimal Sum { get; set; }

        public decimal? MaxSum { get; set; }

        public decimal? MinSum { get; set; }

        public PaymentItemStatus Status { get; set; }

        public bool IsExternal { get; set; }

        public bool Prepay { get; set; }

        /// <summary>A payment added before the order is billed (a delivery's planned payment).</summary>
        public bool IsPreliminary { get; set; }

        public string Comment { get; set; }

        public TTransaction Transaction { get; protected set; }

        /// <summary>The cheque printed for the payment, if any.</summary>
        public ICheque Cheque { get; protected set; }

        public virtual bool AsyncProcessSupported => true;

        /// <summary>Returns an error text, or an empty string when the sum is accepted.</summary>
        public virtual string ValidateSum(IBaseOrder order, decimal newSum)
        {
            return string.Empty;
        }

        /// <summary>Processes the payment: the host calls this when the order is paid.</summary>
        public void Process(IBaseOrderBuilder orderBuilder, ILockedObjectsToken token, ICafeSession cafeSession, IUser cashier, IOrderMultiSaver orderSaver, Action<string> changeProgressBarMessage = null)
        {
            ExecuteProcessingOperation(orderBuilder, token, cafeSession, cashier, orderSaver, changeProgressBarMessage);
        }

        /// <summary>Writes the card data of the payment into the order's payment record when the order closes.</summary>
        public IOrderPaymentTransaction Complete()
        {
            var orderTransaction = new CardOrderTransaction(Id, Sum);
            CompleteOrderTransaction(orderTransaction);
            return orderTransaction;
        }

        /// <summary>Reverses a processed payment (storno of a closed order).</summary>
        public void Storno(IBaseOrder order, ICafeSession cafeSession, IUser cashier, Action<string> changeProgressBarMessage = null)
        {
            var stornoTransaction = CreateReverseTransaction(CardTransactionType.Storno, order, cafeSession);
            PerformStorningTransaction(order, stornoTransaction, cafeSession, cashier, changeProgressBarMessage);
            Status = PaymentItemStatus.Storned;
        }

        /// <summary>Cancels a processed payment of an order that is still open.</summary>
        public void Cancel(IBaseOrder order, ICafeSession cafeSession, IUser cashier, Action<string> changeProgressBarMessage = null)
        {
            var cancelTransaction = CreateReverseTransaction(CardTransactionType.Cancel, order, cafeSession);
            PerformCancelTransaction(order, cancelTransaction, cafeSession, cashier, changeProgressBarMessage);
            Status = PaymentItemStatus.Cancelled;
        }

        public virtual void CompleteOrderTransaction(IOrderPaymentTransaction orderPaymentTransaction)
        {
        }

        protected virtual void ExecuteProcessingOperation(IBaseOrderBuilder orderBuilder, ILockedObjectsToken token, ICafeSession cafeSession, IUser cashier, IOrderMultiSaver orderSaver, Action<string> changeProgressBarMessage = null)
        {
            Transaction = CreateTransaction(CardTransactionType.Payment, cafeSession?.Id ?? Guid.Empty);
            Transaction.OrderId = orderBuilder.Id;
            PerformTransaction(orderBuilder, token, cafeSession, cashier, changeProgressBarMessage);
            Status = PaymentItemStatus.Processed;
            orderSaver?.Save(orderBuilder);
        }

        protected virtual bool NeedShowApprovementConfirmation(IPaymentType paymentType, CardPaymentItem<TTransaction> paymentItem)
        {
            return true;
        }

        protected abstract TTransaction CreateTransaction(CardTransactionType type, Guid sessionId);

        protected abstract void PerformTransaction(IBaseOrderBuilder orderBuilder, ILockedObjectsToken token, ICafeSession cafeSession, IUser cashier, Action<string> changeProgressBarMessage = null);

        protected abstract void PerformStorningTransaction(IBaseOrder order, TTransaction stornoTransaction, ICafeSession cafeSession, IUser cashier, Action<string> changeProgressBarMessage = null);

        protected abstract void PerformCancelTransaction(IBaseOrder order, TTransaction cancelTransaction, ICafeSession cafeSession, IUser cashier, Action<string> changeProgressBarMessage = null);

        private TTransaction CreateReverseTransaction(CardTransactionType type, IBaseOrder order, ICafeSession cafeSession)
        {
            var transaction = CreateTransaction(type, cafeSession?.Id ?? Guid.Empty);
            transaction.OrderId = order.Id;
            transaction.OriginalTransactionId = Transaction?.Id;
            return transaction;
        }
    }
}
