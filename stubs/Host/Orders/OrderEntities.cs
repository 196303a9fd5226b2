// Stand-in for the host's order entities and item builders (Brarovo.CashServer.Services.Data.Orders, .Deliveries, Brarovo.CashServer.EntityBuilders.Orders): an order keeps its items, payments, bonuses, discounts and sums.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.CashServer.Data.Entities.CashServerEntities.Discounts;
using Brarovo.CashServer.EntityBuilders.Orders;
using Brarovo.CashServer.Services.Data.Deliveries;
using Brarovo.CashServer.Services.Data.Discounts;
using Brarovo.CashServer.Services.Data.LockInfo;
using Brarovo.CashServer.Services.Data.PriceList;
using Brarovo.CashServer.Services.EntityBuilders.Deliveries;
using Brarovo.CashServer.Services.EntityBuilders.Orders;

namespace Brarovo.CashServer.Services.Data.Orders
{
    /// <summary>A plain restaurant section, table or guest.</summary>
    public sealed class OrderPlace : IRestaurantSection, IGuest, IClientPriceCategory
    {
        public OrderPlace(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; }

        public string Name { get; }
    }

    public sealed class OrderTable : ITable
    {
        public OrderTable(Guid id, int num, IRestaurantSection section = null)
        {
            Id = id;
            Num = num;
            Section = section;
        }

        public Guid Id { get; }

        public int Num { get; }

        public IRestaurantSection Section { get; }
    }

    public sealed class OrderCloseInfo : IOrderCloseInfo, IOrderCloseParameters
    {
        public OrderCloseInfo(DateTime closeTime, IUser cashier)
        {
            CloseTime = closeTime;
            Cashier = cashier;
        }

        public DateTime CloseTime { get; }

        public IUser Cashier { get; }
    }

    /// <summary>
    /// An order of the stand-in: the saved order and its builder in one object. It keeps its items,
    /// payments, bonus items and discounts; its sums come from the items' prices less the fixed discounts.
    /// </summary>
    public class OrderEntity : IBaseOrderEntity, IBaseOrderBuilder, ICommonOrder
    {
        public OrderEntity(Guid id, int number, IRestaurantSection restaurantSection, ITable table, IUser waiter)
        {
            Id = id;
            Number = number;
            RestaurantSection = restaurantSection;
            Tables = new TablesCollection();
            if (table != null)
            {
                Tables.Add(table);
            }

            Waiter = waiter;
            OpenTime = DateTime.Now;
            Status = OrderStatus.New;
        }

        /// <summary>Raised when the order is saved.</summary>
        public event EventHandler Saved;

        public Guid Id { get; }

        public int Number { get; }

        public OrderStatus Status { get; set; }

        public DateTime OpenTime { get; set; }

        public DateTime? PrechequeTime { get; set; }

        public int InitialGuestsAmount { get; set; }

        public string OriginName { get; set; }

        public IUser Waiter { get; set; }

        public IRestaurantSection RestaurantSection { get; set; }

        public IClientPriceCategory PriceCategory { get; set; }

        public TablesCollection Tables { get; }

        public List<IGuest> Guests { get; } = new List<IGuest>();

        public List<int> FiscalChequeNumbers { get; } = new List<int>();

        public IOrderCloseInfo CloseInfo { get; set; }

        public IGroupOrderInfo GroupOrderInfo { get; set; }

        public List<IOrderEntry> Items { get; } = new List<IOrderEntry>();

        public List<IPaymentItem> Payments { get; } = new List<IPaymentItem>();

        public List<BaseBonusItem> BonusItems { get; } = new List<BaseBonusItem>();

        public DiscountsContainer Discounts { get; } = new DiscountsContainer();

        public bool IsFastFood { get; set; }

        public bool IsBanquet { get; set; }

        /// <summary>The token of the last save.</summary>
        public ILockedObjectsToken LastSaveToken { get; private set; }

        public IBaseOrderBuilder Builder => this;

        IReadOnlyList<IGuest> IBaseOrder.Guests => Guests;

        IReadOnlyList<int> IBaseOrder.FiscalChequeNumbers => FiscalChequeNumbers;

        IReadOnlyList<IOrderEntry> IBaseOrder.Items => Items;

        IEnumerable<IPaymentItem> IBaseOrder.Payments => Payments;

        IEnumerable<BaseBonusItem> IBaseOrder.BonusItems => BonusItems;

        IDiscountsContainer IBaseOrder.Discounts => Discounts;

        public IBaseOrderBuilder CreateBuilder()
        {
            return this;
        }

        public IBaseOrderEntity ToBaseOrder()
        {
            return this;
        }

        public void Save(ILockedObjectsToken token)
        {
            LastSaveToken = token;
            Saved?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The prices of the items: the fixed price if set, otherwise the item's price.</summary>
        public OrderPrices GetPrices()
        {
            var prices = new OrderPrices();
            foreach (var item in AllItems())
            {
                var priced = item as OrderItemBuilder;
                prices.Set(item, priced == null ? 0m : priced.FixedPrice ?? priced.Price);
            }

            return prices;
        }

        /// <summary>The items' cost less the fixed discounts.</summary>
        public decimal GetResultSum()
        {
            var prices = GetPrices();
            var cost = AllItems().Sum(i => prices[i].Cost);
            return cost - ServiceFactory.Instance.Discounts.ApplyOrGetFixedDiscounts(this).Sum(d => d.GetDiscountSum());
        }

        public override string ToString()
        {
            return $"order #{Number} ({Id})";
        }

        private IEnumerable<IOrderEntry> AllItems()
        {
            return Items.Where(i => !i.Deleted)
                .SelectMany(i => i is IDishOrderEntry dish ? Flatten(dish) : new[] { i });
        }

        private static IEnumerable<IOrderEntry> Flatten(IDishOrderEntry entry)
        {
            yield return entry;
            foreach (var child in entry.Children.Where(c => !c.Deleted).SelectMany(Flatten))
            {
                yield return child;
            }
        }
    }
}

namespace Brarovo.CashServer.Services.Data.Deliveries
{
    using Brarovo.CashServer.Services.Data.Orders;

    /// <summary>A delivery (or pickup) order of the stand-in.</summary>
    public sealed class DeliveryOrderEntity : OrderEntity, IDeliveryOrderEntity, IDeliveryOrderBuilder
    {
        public DeliveryOrderEntity(Guid id, int number, IRestaurantSection restaurantSection, IUser waiter, IDelivery delivery)
            : base(id, number, restaurantSection, null, waiter)
        {
            Delivery = delivery;
        }

        public IDelivery Delivery { get; }

        IDeliveryOrderBuilder IDeliveryOrderEntity.Builder => this;

        IDeliveryOrderEntity IDeliveryOrderBuilder.ToBaseOrder()
        {
            return this;
        }
    }

    public sealed class Phone : IPhone
    {
        public Phone(string number, bool isMain)
        {
            Number = number;
            IsMain = isMain;
        }

        public string Number { get; }

        public bool IsMain { get; }
    }

    public sealed class Email : IEmail
    {
        public Email(string value, bool isMain)
        {
            Value = value;
            IsMain = isMain;
        }

        public string Value { get; }

        public bool IsMain { get; }
    }

    public sealed class Customer : ICustomerEntity
    {
        public Customer(Guid id, string name, string surname)
        {
            Id = id;
            Name = name;
            Surname = surname;
        }

        public Guid Id { get; }

        public string Name { get; }

        public string Surname { get; }

        public string Comment { get; set; }

        public string CardNumber { get; set; }

        public List<IPhone> Phones { get; } = new List<IPhone>();

        public List<IEmail> Emails { get; } = new List<IEmail>();

        IReadOnlyList<IPhone> ICustomer.Phones => Phones;

        IReadOnlyList<IEmail> ICustomer.Emails => Emails;

        public ICounteragent LinkedCounteragent { get; set; }
    }

    public sealed class Delivery : IDelivery
    {
        public Delivery(Guid id, DateTime deliverTime, string phone, ICustomerEntity customer, bool isSelfService)
        {
            Id = id;
            DeliverTime = deliverTime;
            Phone = phone;
            Customer = customer;
            IsSelfService = isSelfService;
        }

        public Guid Id { get; }

        public DateTime DeliverTime { get; }

        public string Phone { get; }

        public bool IsSelfService { get; }

        public IAddress Address { get; set; }

        public IMarketingSource MarketingSource { get; set; }

        public ICustomerEntity Customer { get; }
    }
}

namespace Brarovo.CashServer.EntityBuilders.Orders
{
    using Brarovo.CashServer.Services.Data;
    using Brarovo.CashServer.Services.Data.Orders;

    /// <summary>An order item being built: a product with amount and price.</summary>
    public abstract class OrderItemBuilder : IOrderItemBuilder
    {
        protected OrderItemBuilder(Guid id, IProduct dish)
        {
            Id = id;
            Dish = dish;
            Category = dish?.Category;
            Amount = 1;
        }

        public Guid Id { get; }

        public IProduct Dish { get; }

        public IProductCategory Category { get; set; }

        public decimal Amount { get; set; }

        public bool Deleted { get; set; }

        /// <summary>The price list's price of the product.</summary>
        public decimal Price { get; set; }

        /// <summary>A price set by hand, which overrides <see cref="Price"/>.</summary>
        public decimal? FixedPrice { get; set; }

        public Guid GuestId { get; set; }

        public IUser Waiter { get; set; }

        public ICookingPlaceType CookingPlaceType { get; set; }

        public ICookingPlace CookingPlace { get; set; }

        public IReadOnlyList<ICookingPlace> AdditionalCookingPlaces { get; set; }

        public DateTime? CookingStartTime { get; set; }

        public DateTime? DeliverTime { get; set; }

        public int ServeGroupNumber { get; set; }

        public Guid ItemSaleEventId { get; set; }

        public Guid ItemCookingEventId { get; set; }
    }

    /// <summary>A product (dish) line being built.</summary>
    public sealed class ProductOrderItemBuilder : OrderItemBuilder, IProductOrderItemBuilder
    {
        public ProductOrderItemBuilder(Guid id, IProduct dish, decimal price)
            : base(id, dish)
        {
            Price = price;
        }

        public List<IDishOrderEntry> Children { get; } = new List<IDishOrderEntry>();

        IReadOnlyList<IDishOrderEntry> IDishOrderEntry.Children => Children;
    }

    /// <summary>A service line (a top-up and the like) being built, with the data its processor needs.</summary>
    public sealed class ServiceOrderItemBuilder : OrderItemBuilder, IServiceOrderItemBuilder
    {
        public ServiceOrderItemBuilder(Guid id, IProduct dish, bool deleted, bool isPrinted, IReadOnlyList<IContainer> containers, IOrderItemComment comment, IPaymentSystem paymentSystem, IServiceOrderItemData data)
            : base(id, dish)
        {
            Deleted = deleted;
            IsPrinted = isPrinted;
            Containers = containers;
            Comment = comment;
            PaymentSystem = paymentSystem;
            Data = data;
        }

        public bool IsPrinted { get; }

        public IReadOnlyList<IContainer> Containers { get; }

        public IOrderItemComment Comment { get; }

        public IPaymentSystem PaymentSystem { get; }

        public IServiceOrderItemData Data { get; }

        /// <summary>The transaction the item's processor made when the order was paid; null before.</summary>
        public CardTransaction Transaction { get; set; }
    }
}
