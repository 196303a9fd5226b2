// Stand-in for the host's order-related services of ServiceFactory (Brarovo.CashServer.Services): orders, discounts, price list, payment, products, local devices.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.CashServer.Data.Entities.CashServerEntities.Discounts;
using Brarovo.CashServer.EntityBuilders.Orders;
using Brarovo.CashServer.Services.Core;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Discounts;
using Brarovo.CashServer.Services.Data.LockInfo;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.Data.PriceList;
using Brarovo.CashServer.Services.EntityBuilders.Orders;
using Brarovo.Framework.Common.CardProcessor;

namespace Brarovo.CashServer.Services
{
    /// <summary>A kind of order (hall, delivery ...).</summary>
    public interface IOrderType
    {
        Guid Id { get; }

        string Name { get; }
    }

    /// <summary>An entity locked for editing; disposing releases the lock.</summary>
    public sealed class LockedEntity<T> : IDisposable
    {
        public LockedEntity(T target, ILockedObjectsToken lockedObjects, bool isSuccessLock)
        {
            Target = target;
            LockedObjects = lockedObjects;
            IsSuccessLock = isSuccessLock;
        }

        public T Target { get; }

        public ILockedObjectsToken LockedObjects { get; }

        public bool IsSuccessLock { get; }

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    /// <summary>Order operations of the host over the stand-in's <see cref="OrderEntity"/>.</summary>
    public sealed class OrdersService
    {
        private int lastNumber;

        public IOrderType DefaultOrderType { get; set; } = new OrderType(Guid.NewGuid(), "Common");

        public ITable DefaultTable { get; set; } = new OrderTable(Guid.NewGuid(), 1);

        public IRestaurantSection DefaultSection { get; set; } = new OrderPlace(Guid.NewGuid(), "Hall");

        /// <summary>The order's sum to pay: items' cost less discounts (the given ones, or the order's own, fixed at the bill).</summary>
        public decimal GetResultSum(IBaseOrder order, IEnumerable<IAppliedDiscountItem> appliedDiscounts = null, IOrderPrices orderPrices = null)
        {
            var entity = AsEntity(order);
            if (appliedDiscounts == null && orderPrices == null)
            {
                return entity.GetResultSum();
            }

            var prices = orderPrices ?? entity.GetPrices();
            var discounts = appliedDiscounts ?? ServiceFactory.Instance.Discounts.ApplyOrGetFixedDiscounts(entity);
            var cost = entity.Items.Where(i => !i.Deleted).Sum(i => prices[i].Cost);
            return cost - discounts.Sum(d => d.GetDiscountSum());
        }

        /// <summary>Prices here include VAT, so nothing is added.</summary>
        public decimal GetExcludedVatSumForOrderEntry(IOrderEntry orderEntry, IBaseOrder order, IEnumerable<IAppliedDiscountItem> appliedDiscounts, IOrderPrices orderPrices)
        {
            return 0m;
        }

        public IOrderType TryGetDefaultOrderType()
        {
            return DefaultOrderType;
        }

        public ITable GetDefaultTable()
        {
            return DefaultTable;
        }

        /// <summary>Creates a new order of the user on the default table, registered in FrontEntities and locked.</summary>
        public LockedEntity<IBaseOrderBuilder> GetNewOrder(IUser user, IOrderType orderType)
        {
            var number = System.Threading.Interlocked.Increment(ref lastNumber);
            var order = new OrderEntity(Guid.NewGuid(), number, DefaultSection, DefaultTable, user);
            ServiceFactory.Instance.FrontEntities.AddOrUpdate(order.Id, order);
            return new LockedEntity<IBaseOrderBuilder>(order, new LockedObjectsToken(), true);
        }

        public void AddGuest(IBaseOrderBuilder order, string name)
        {
            AsEntity(order).Guests.Add(new OrderPlace(Guid.NewGuid(), name));
        }

        public void AddItem(IBaseOrderBuilder order, IOrderItemBuilder item)
        {
            AsEntity(order).Items.Add(item);
        }

        /// <summary>Removes the item (or, when markDeleted, keeps it marked as deleted).</summary>
        public void RemoveItem(IBaseOrderBuilder order, IOrderItemBuilder item, bool markDeleted)
        {
            if (markDeleted && item is OrderItemBuilder builder)
            {
                builder.Deleted = true;
                return;
            }

            AsEntity(order).Items.Remove(item);
        }

        /// <summary>A new product item priced from the price list.</summary>
        public IProductOrderItemBuilder GetNewProductOrderItem(Guid id, IProduct product, IRestaurantSection restaurantSection)
        {
            return new ProductOrderItemBuilder(id, product, ServiceFactory.Instance.PriceList.GetPrice(product));
        }

        public void SetCookingStarted(IOrderItemBuilder item, DateTime time)
        {
            if (item is OrderItemBuilder builder)
            {
                builder.CookingStartTime = time;
            }
        }

        public void SetDeliverTime(IOrderItemBuilder item, DateTime time)
        {
            if (item is OrderItemBuilder builder)
            {
                builder.DeliverTime = time;
            }
        }

        /// <summary>Gives the order its bill: the discounts are fixed, the status becomes Bill and the order is saved.</summary>
        public void Bill(
            IBaseOrderBuilder order,
            IUser user,
            ServiceBackgroundRunner runner,
            ILockedObjectsToken token,
            object printer = null,
            object cashRegister = null,
            object reason = null,
            bool printBill = true)
        {
            var entity = AsEntity(order);
            entity.Discounts.FixAppliedDiscounts(ServiceFactory.Instance.Discounts.ApplyDiscounts(entity));
            entity.Status = OrderStatus.Bill;
            entity.PrechequeTime = DateTime.Now;
            entity.Save(token);
        }

        /// <summary>
        /// Closes the paid order: close info and status, Events.OrderClosed under the caller's lock,
        /// then the bonus items the order had when the cashier closed it are processed, and the
        /// order is saved.
        /// </summary>
        public void Close(IBaseOrderBuilder order, IUser cashier, ILockedObjectsToken token)
        {
            var entity = AsEntity(order);
            var bonusItems = entity.BonusItems.ToList();
            var closeInfo = new OrderCloseInfo(DateTime.Now, cashier);
            entity.CloseInfo = closeInfo;
            entity.Status = OrderStatus.Closed;
            Brarovo.Front.Common.Ui.MvcFramework.Events.OnOrderClosed(this, entity, token);
            foreach (var bonus in bonusItems)
            {
                bonus.Process(entity, closeInfo);
            }

            entity.Save(token);
        }

        /// <summary>Storno of a closed order: its payments are storned, its bonus items cancelled, and it is saved as deleted.</summary>
        public void Storno(IBaseOrderBuilder order, ILockedObjectsToken token)
        {
            var entity = AsEntity(order);
            foreach (var payment in entity.Payments.OfType<PaymentItem>())
            {
                payment.Status = PaymentItemStatus.Storned;
            }

            foreach (var bonus in entity.BonusItems.ToList())
            {
                bonus.Cancel(entity);
            }

            entity.Status = OrderStatus.Deleted;
            entity.Save(token);
        }

        /// <summary>Cancels the order's bill: the order is open for changes again and saved.</summary>
        public void CancelBill(IBaseOrderBuilder order, ILockedObjectsToken token)
        {
            var entity = AsEntity(order);
            entity.Status = OrderStatus.New;
            entity.PrechequeTime = null;
            entity.Save(token);
        }

        /// <summary>
        /// Divides the order by cash registers: each item goes to a new order of its own (one per
        /// cash register), registered in FrontEntities; the source order keeps no items.
        /// </summary>
        public IReadOnlyList<IBaseOrderEntity> SplitByCashRegisters(IBaseOrderBuilder order, ILockedObjectsToken token)
        {
            var source = AsEntity(order);
            var parts = new List<IBaseOrderEntity>();
            foreach (var item in source.Items.Where(i => !i.Deleted).ToList())
            {
                var part = new OrderEntity(Guid.NewGuid(), System.Threading.Interlocked.Increment(ref lastNumber), source.RestaurantSection, source.Tables.First, source.Waiter);
                part.Items.Add(item);
                source.Items.Remove(item);
                ServiceFactory.Instance.FrontEntities.AddOrUpdate(part.Id, part);
                part.Save(token);
                parts.Add(part);
            }

            source.Status = OrderStatus.Deleted;
            source.Save(token);
            return parts;
        }

        private static OrderEntity AsEntity(IBaseOrder order)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            var entity = order as OrderEntity;
            if (entity == null)
            {
                throw new NotSupportedException("The host stand-in only handles its own orders (" + order.GetType().Name + ").");
            }

            return entity;
        }

        private sealed class OrderType : IOrderType
        {
            public OrderType(Guid id, string name)
            {
                Id = id;
                Name = name;
            }

            public Guid Id { get; }

            public string Name { get; }
        }
    }

    /// <summary>Discounts of orders: percent discounts applied to the items' cost.</summary>
    public sealed class DiscountsService
    {
        private readonly Dictionary<string, ICardInfo> discountCards = new Dictionary<string, ICardInfo>();

        /// <summary>Host discount cards by number (none unless added).</summary>
        public IDictionary<string, ICardInfo> DiscountCards
        {
            get { return discountCards; }
        }

        public ICardInfo GetCardInfo(string cardNumber)
        {
            ICardInfo card;
            return cardNumber != null && discountCards.TryGetValue(cardNumber, out card) ? card : null;
        }

        public IDiscountItem CreateDiscountItemForJalneLioCard(Brarovo.CashServer.Data.JalneLioCard card, DiscountSource source)
        {
            return new Brarovo.CashServer.Data.Entities.CashServerEntities.Discounts.JalneLioDiscountItem(card.Name, card.Percent, source);
        }

        public void AddOrderDiscountItem(IBaseOrderBuilder order, IDiscountItem discountItem, bool isManual)
        {
            Container(order).Add(discountItem);
        }

        public void RemoveOrderDiscountItem(IBaseOrderBuilder order, IDiscountItem discountItem, object reason)
        {
            Container(order).Remove(discountItem);
        }

        /// <summary>The order's fixed discounts if it has them, otherwise its discounts applied now.</summary>
        public IEnumerable<IAppliedDiscountItem> ApplyOrGetFixedDiscounts(IBaseOrder order)
        {
            var container = Container(order);
            return container.IsFixed ? container.FixedAppliedDiscounts : ApplyDiscounts(order);
        }

        public IReadOnlyList<IAppliedDiscountItem> ApplyDiscounts(IBaseOrder order)
        {
            return Container(order).Items.Select(d => ApplyDiscount(order, d)).ToList();
        }

        /// <summary>The sums the discount takes off the order's items (percent discounts; others take nothing).</summary>
        public IAppliedDiscountItem ApplyDiscount(IBaseOrder order, IDiscountItem discountItem)
        {
            var sums = new Dictionary<Guid, decimal>();
            var percent = discountItem as PercentDiscountItem;
            var prices = ServiceFactory.Instance.PriceList.CalculateOrGetFixedPriceInfos(order);
            if (percent != null)
            {
                foreach (var item in order.Items.Where(i => !i.Deleted))
                {
                    sums[item.Id] = Math.Round(prices[item].Cost * percent.Percent / 100m, 2, MidpointRounding.AwayFromZero);
                }
            }

            return new AppliedDiscountItem(discountItem, sums);
        }

        private static DiscountsContainer Container(IBaseOrder order)
        {
            var container = order.Discounts as DiscountsContainer;
            if (container == null)
            {
                throw new NotSupportedException("The host stand-in only handles its own discount containers.");
            }

            return container;
        }
    }

    /// <summary>A price list document (its id is all the plug-in reads).</summary>
    public sealed class PriceListDocument
    {
        public PriceListDocument(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
    }

    /// <summary>Product prices by product id.</summary>
    public sealed class PriceListService
    {
        private readonly Dictionary<Guid, decimal> prices = new Dictionary<Guid, decimal>();

        public PriceListDocument ActiveBasePriceListDocument { get; set; }

        public void SetPrice(IProduct product, decimal price)
        {
            prices[product.Id] = price;
        }

        public decimal GetPrice(IProduct product)
        {
            decimal price;
            return product != null && prices.TryGetValue(product.Id, out price) ? price : 0m;
        }

        public PriceListDocument GetActiveBasePriceListDocument(IProduct product, DateTime? date)
        {
            return ActiveBasePriceListDocument;
        }

        public IOrderPrices CalculateOrGetFixedPriceInfos(IBaseOrder order)
        {
            var entity = order as OrderEntity;
            if (entity == null)
            {
                throw new NotSupportedException("The host stand-in only handles its own orders.");
            }

            return entity.GetPrices();
        }
    }

    public sealed class PaymentService
    {
        /// <summary>The part of the order's sum (after discounts) whose products the payment type may pay.</summary>
        public decimal GetItemsSumCompatibleWithPayment(IPaymentType paymentType, IEnumerable<IAppliedDiscountItem> appliedDiscounts, IBaseOrder order, IOrderPrices orderPrices)
        {
            var discounts = appliedDiscounts.ToList();
            return order.Items
                .Where(i => !i.Deleted)
                .Where(i => !(i is IDishOrderEntry dish) || paymentType == null || !paymentType.IsIncompatibleWithProduct(dish.Dish))
                .Sum(i => orderPrices[i].Cost - discounts.Sum(d => d.GetDiscountSumFor(i)));
        }

        /// <summary>
        /// The cash page pays the order with the payment. The processors of the order's service items
        /// check the order first; then each service item is processed (its transaction kept on the item).
        /// A refusal or failure is shown and the payment taken off again (false). Last comes the change
        /// step: the payment actions are asked before the change is shown.
        /// </summary>
        public bool PayOrder(OrderEntity order, IPaymentItem payment, Guid? sessionId)
        {
            order.Payments.Add(payment);
            try
            {
                foreach (var item in ServiceItems(order))
                {
                    Processor(item).ValidateOrder(item.Dish, order);
                }

                var prices = order.GetPrices();
                foreach (var item in ServiceItems(order))
                {
                    CardTransaction transaction;
                    Processor(item).Process(item, order, prices, sessionId, out transaction);
                    item.Transaction = transaction;
                }
            }
            catch (Exception e)
            {
                order.Payments.Remove(payment);
                Brarovo.Front.Controllers.Core.ViewManager.Instance.MessageBox.ShowError(e.Message);
                return false;
            }

            var plainPayment = payment as PaymentItem;
            if (plainPayment != null)
            {
                plainPayment.Status = PaymentItemStatus.Processed;
            }

            order.Save(null);
            var change = order.Payments.Sum(p => p.Sum) - order.GetResultSum();
            if (change > 0)
            {
                var show = ServiceFactory.Instance.PaymentActions.Actions.All(action => action.BeforeChangeShow(order, change));
                Console.WriteLine(show ? "[change] {0:0.00}" : "[change] {0:0.00}: the change screen is not shown (a payment action handled the change)", change);
            }

            return true;
        }

        /// <summary>Cancels the order's processed service items: each processor's cancel transaction.</summary>
        public void CancelServiceItems(OrderEntity order, Guid? sessionId)
        {
            var prices = order.GetPrices();
            foreach (var item in ServiceItems(order).Where(i => i.Transaction != null))
            {
                Processor(item).Cancel(item, item.Transaction, order.Id, prices, sessionId);
                item.Transaction = null;
            }
        }

        private static IEnumerable<ServiceOrderItemBuilder> ServiceItems(OrderEntity order)
        {
            return order.Items.OfType<ServiceOrderItemBuilder>().Where(i => !i.Deleted).ToList();
        }

        private static IServiceOrderItemProcessor Processor(ServiceOrderItemBuilder item)
        {
            return (IServiceOrderItemProcessor)ServiceFactory.Instance.PaymentActions.CreateServiceOrderItemProcessor(item.Data.GetType())
                ?? throw new InvalidOperationException("No processor is registered for " + item.Data.GetType().Name + ".");
        }
    }

    /// <summary>Product menus: every product is on every menu here.</summary>
    public sealed class ProductsService
    {
        public bool IsIncludedInSectionMenu(IProduct product, IRestaurantSection restaurantSection, IClientPriceCategory priceCategory, DateTime? deliveryDate = null)
        {
            return product != null;
        }

        public bool IsAvailableForSelectionInOrder(IProduct product, IRestaurantSection restaurantSection, IClientPriceCategory priceCategory, Guid? basePriceListId, bool isFastFoodOrder)
        {
            return product != null;
        }
    }

    public sealed class LocalDevicesService
    {
        /// <summary>The section of this terminal; null when the terminal has none.</summary>
        public IRestaurantSection SectionForLocalTerminal { get; set; }

        public IRestaurantSection GetSectionForLocalTerminal()
        {
            return SectionForLocalTerminal;
        }
    }
}

namespace Brarovo.CashServer.Data
{
    /// <summary>A discount card recognised by the loyalty system: a named percent discount.</summary>
    public sealed class JalneLioCard : ICardInfo
    {
        public JalneLioCard(string name, decimal percent)
        {
            Name = name;
            Percent = percent;
        }

        public string Name { get; }

        public decimal Percent { get; }
    }

    /// <summary>A discount card for which the loyalty system proposes the restaurant's own discounts by code.</summary>
    public sealed class JalneLioCardWithRmsDiscounts : ICardInfo
    {
        public JalneLioCardWithRmsDiscounts(IEnumerable<string> rmsDiscountCodes)
        {
            RmsDiscountCodes = rmsDiscountCodes.ToList();
        }

        public IReadOnlyList<string> RmsDiscountCodes { get; }
    }
}
