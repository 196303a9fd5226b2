// Stand-in for the host's front API handed to plug-ins (Brarovo.Front.Api.*): notification and operation services, screens, cheques.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Screens;

namespace Brarovo.Front.Api
{
    /// <summary>What happens in the front, as a plug-in can observe it.</summary>
    public interface INotificationService
    {
        IObservable<IScreen> ScreenChanged { get; }

        IObservable<Unit> PaymentTypeChanged { get; }

        IObservable<IOrder> OrderBillCancelled { get; }

        /// <summary>The handler returns what to add to the bill cheque of the order, or null.</summary>
        IDisposable SubscribeOnBillChequePrinting(Func<Guid, BillCheque> handler);

        /// <summary>The handler returns what to add to the fiscal cheque of the order, or null.</summary>
        IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> handler);

        IDisposable SubscribeOnOrderStorning(Action<IOrder> handler);

        /// <summary>The handler gets the source order id and the ids of the orders made from it.</summary>
        IDisposable SubscribeOnOrderSplitByCashRegisters(Action<Guid, Guid[]> handler);
    }

    /// <summary>What a plug-in can ask of the front.</summary>
    public interface IOperationService
    {
        void AddErrorMessage(string message, string title, TimeSpan showTime);

        IOrder TryGetOrderById(Guid orderId);

        IOrderSplitDocument NeedToSplitOrderBeforePayment(IOrder order);
    }

    /// <summary>
    /// The front's notifications. FrontHost or a test fires them: <see cref="ChangeScreen"/>,
    /// <see cref="OnPaymentTypeChanged"/>, <see cref="PrintBillCheque"/>, <see cref="PrintCashCheque"/>,
    /// <see cref="OnOrderStorned"/>, <see cref="OnOrderSplitByCashRegisters"/>, <see cref="OnOrderBillCancelled"/>.
    /// </summary>
    public sealed class NotificationService : INotificationService
    {
        private readonly Subject<IScreen> screenChanged = new Subject<IScreen>();
        private readonly Subject<Unit> paymentTypeChanged = new Subject<Unit>();
        private readonly Subject<IOrder> orderBillCancelled = new Subject<IOrder>();
        private readonly Subject<IOrder> orderStorned = new Subject<IOrder>();
        private readonly Subject<Tuple<Guid, Guid[]>> orderSplit = new Subject<Tuple<Guid, Guid[]>>();
        private readonly List<Func<Guid, BillCheque>> billChequeHandlers = new List<Func<Guid, BillCheque>>();
        private readonly List<Func<Guid, CashCheque>> cashChequeHandlers = new List<Func<Guid, CashCheque>>();

        public IObservable<IScreen> ScreenChanged
        {
            get { return screenChanged; }
        }

        public IObservable<Unit> PaymentTypeChanged
        {
            get { return paymentTypeChanged; }
        }

        public IObservable<IOrder> OrderBillCancelled
        {
            get { return orderBillCancelled; }
        }

        public IDisposable SubscribeOnBillChequePrinting(Func<Guid, BillCheque> handler)
        {
            return Add(billChequeHandlers, handler);
        }

        public IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> handler)
        {
            return Add(cashChequeHandlers, handler);
        }

        public IDisposable SubscribeOnOrderStorning(Action<IOrder> handler)
        {
            return orderStorned.Subscribe(handler);
        }

        public IDisposable SubscribeOnOrderSplitByCashRegisters(Action<Guid, Guid[]> handler)
        {
            return orderSplit.Subscribe(args => handler(args.Item1, args.Item2));
        }

        public void ChangeScreen(IScreen screen)
        {
            screenChanged.OnNext(screen);
        }

        public void OnPaymentTypeChanged()
        {
            paymentTypeChanged.OnNext(Unit.Default);
        }

        public void OnOrderBillCancelled(IOrder order)
        {
            orderBillCancelled.OnNext(order);
        }

        public void OnOrderStorned(IOrder order)
        {
            orderStorned.OnNext(order);
        }

        public void OnOrderSplitByCashRegisters(Guid sourceOrderId, Guid[] generatedOrderIds)
        {
            orderSplit.OnNext(Tuple.Create(sourceOrderId, generatedOrderIds));
        }

        /// <summary>Asks the subscribers what to add to the order's bill cheque.</summary>
        public IList<BillCheque> PrintBillCheque(Guid orderId)
        {
            return Snapshot(billChequeHandlers).Select(h => h(orderId)).Where(c => c != null).ToList();
        }

        /// <summary>Asks the subscribers what to add to the order's fiscal cheque.</summary>
        public IList<CashCheque> PrintCashCheque(Guid orderId)
        {
            return Snapshot(cashChequeHandlers).Select(h => h(orderId)).Where(c => c != null).ToList();
        }

        private static IDisposable Add<T>(List<T> handlers, T handler)
        {
            lock (handlers)
                handlers.Add(handler);
            return new Brarovo.Front.Controllers.Core.ActionDisposable(() =>
            {
                lock (handlers)
                    handlers.Remove(handler);
            });
        }

        private static List<T> Snapshot<T>(List<T> handlers)
        {
            lock (handlers)
                return handlers.ToList();
        }
    }

    /// <summary>
    /// The front's operations. Orders as the API sees them are put here by FrontHost or a test;
    /// error messages are printed.
    /// </summary>
    public sealed class OperationService : IOperationService
    {
        private readonly Dictionary<Guid, IOrder> orders = new Dictionary<Guid, IOrder>();

        /// <summary>The sales point a split-before-payment document names.</summary>
        public IPointOfSale DefaultPointOfSale { get; set; }

        public void PutOrder(IOrder order)
        {
            lock (orders)
                orders[order.Id] = order;
        }

        public void AddErrorMessage(string message, string title, TimeSpan showTime)
        {
            Console.WriteLine("[error message] {0}: {1}", title, message);
        }

        public IOrder TryGetOrderById(Guid orderId)
        {
            IOrder order;
            lock (orders)
                return orders.TryGetValue(orderId, out order) ? order : null;
        }

        public IOrderSplitDocument NeedToSplitOrderBeforePayment(IOrder order)
        {
            return new OrderSplitDocument(DefaultPointOfSale);
        }
    }

    /// <summary>Hands the front's services to a plug-in's AfterModelsCreated.</summary>
    public sealed class FrontServiceProvider : IServiceProvider
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public FrontServiceProvider(INotificationService notificationService, IOperationService operationService)
        {
            services[typeof(INotificationService)] = notificationService;
            services[typeof(IOperationService)] = operationService;
        }

        public object GetService(Type serviceType)
        {
            object service;
            return services.TryGetValue(serviceType, out service) ? service : null;
        }
    }
}

namespace Brarovo.Front.Api.Extensions
{
    public static class ServiceProviderExtensions
    {
        public static T GetService<T>(this IServiceProvider serviceProvider)
        {
            return (T)serviceProvider.GetService(typeof(T));
        }
    }
}

namespace Brarovo.Front.Api.Data.Common
{
    public interface IPointOfSale
    {
        Guid Id { get; }
    }

    /// <summary>How an order is split before payment: the sales point it is paid at.</summary>
    public interface IOrderSplitDocument
    {
        IPointOfSale PointOfSale { get; }
    }

    public sealed class PointOfSale : IPointOfSale
    {
        public PointOfSale(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
    }

    internal sealed class OrderSplitDocument : IOrderSplitDocument
    {
        public OrderSplitDocument(IPointOfSale pointOfSale)
        {
            PointOfSale = pointOfSale;
        }

        public IPointOfSale PointOfSale { get; }
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    /// <summary>An order as the front API shows it.</summary>
    public interface IOrder
    {
        Guid Id { get; }

        IReadOnlyList<IPayment> Payments { get; }
    }

    public interface IPayment
    {
        IPointOfSale PointOfSale { get; }
    }

    public sealed class FrontOrder : IOrder
    {
        public FrontOrder(Guid id, params IPayment[] payments)
        {
            Id = id;
            Payments = payments;
        }

        public Guid Id { get; }

        public IReadOnlyList<IPayment> Payments { get; }
    }

    public sealed class FrontPayment : IPayment
    {
        public FrontPayment(IPointOfSale pointOfSale)
        {
            PointOfSale = pointOfSale;
        }

        public IPointOfSale PointOfSale { get; }
    }
}

namespace Brarovo.Front.Api.Data.Screens
{
    /// <summary>A screen of the front.</summary>
    public interface IScreen : ISerializable
    {
    }

    /// <summary>The screen where an order is edited.</summary>
    public interface IOrderEditScreen : IScreen
    {
        IOrder Order { get; }
    }

    /// <summary>Any other screen, known by name (e.g. "Payment").</summary>
    [Serializable]
    public sealed class NamedScreen : IScreen
    {
        public NamedScreen(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Name", Name);
        }
    }

    [Serializable]
    public sealed class OrderEditScreen : IOrderEditScreen
    {
        public OrderEditScreen(IOrder order)
        {
            Order = order;
        }

        public IOrder Order { get; }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("OrderId", Order.Id);
        }
    }
}

namespace Brarovo.Front.Api.Data.Cheques
{
    /// <summary>What a plug-in adds to a bill cheque.</summary>
    public sealed class BillCheque
    {
        public XElement BeforeFooter { get; set; }
    }

    /// <summary>What a plug-in adds to a fiscal cheque.</summary>
    public sealed class CashCheque
    {
        public XElement AfterCheque { get; set; }
    }
}

namespace Brarovo.Front.Api.Marketing
{
    internal static class MarketingNamespace
    {
    }
}

namespace Brarovo.Front.Api.Marketing.Discounts
{
    internal static class DiscountsNamespace
    {
    }
}

namespace Brarovo.Front.Api.Extensions.Disposables
{
    internal static class DisposablesNamespace
    {
    }
}

namespace Brarovo.Front.Api.Attributes
{
    internal static class AttributesNamespace
    {
    }
}
