// Stand-in for the host's order builders (Brarovo.CashServer.Services.EntityBuilders.Orders, .Deliveries): the editable side of orders and items.
using System;
using System.Collections.Generic;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Deliveries;
using Brarovo.CashServer.Services.Data.Orders;

namespace Brarovo.CashServer.Services.EntityBuilders.Orders
{
    /// <summary>An order being edited.</summary>
    public interface IBaseOrderBuilder : IBaseOrder
    {
        new OrderStatus Status { get; set; }

        new List<BaseBonusItem> BonusItems { get; }

        new List<IPaymentItem> Payments { get; }

        /// <summary>The saved order this builder edits.</summary>
        IBaseOrderEntity ToBaseOrder();
    }

    /// <summary>An order item being edited.</summary>
    public interface IOrderItemBuilder : IOrderEntry
    {
        new decimal Amount { get; set; }

        Guid GuestId { get; set; }

        IUser Waiter { get; set; }

        ICookingPlaceType CookingPlaceType { get; set; }

        ICookingPlace CookingPlace { get; set; }

        IReadOnlyList<ICookingPlace> AdditionalCookingPlaces { get; set; }

        DateTime? CookingStartTime { get; set; }

        int ServeGroupNumber { get; set; }
    }

    /// <summary>A product (dish) item being edited.</summary>
    public interface IProductOrderItemBuilder : IOrderItemBuilder, IDishOrderEntry
    {
    }

    /// <summary>A service item (top-up and the like) being edited.</summary>
    public interface IServiceOrderItemBuilder : IOrderItemBuilder, IServiceOrderItem
    {
    }
}

namespace Brarovo.CashServer.Services.EntityBuilders.Deliveries
{
    using Brarovo.CashServer.Services.EntityBuilders.Orders;

    /// <summary>A delivery order being edited.</summary>
    public interface IDeliveryOrderBuilder : IBaseOrderBuilder, IDeliveryOrder
    {
        new IDeliveryOrderEntity ToBaseOrder();
    }
}
