// Stand-in for the host's price list (Brarovo.CashServer.Services.Data.PriceList): the prices fixed for an order's items.
using System;
using System.Collections.Generic;
using Brarovo.CashServer.Services.Data.Orders;

namespace Brarovo.CashServer.Services.Data.PriceList
{
    /// <summary>The price of one order item: unit price and cost (price times amount).</summary>
    public sealed class OrderEntryPrice
    {
        public OrderEntryPrice(decimal price, decimal cost)
        {
            Price = price;
            Cost = cost;
        }

        public decimal Price { get; }

        public decimal Cost { get; }
    }

    /// <summary>The prices of an order's items.</summary>
    public interface IOrderPrices
    {
        OrderEntryPrice this[IOrderEntry orderEntry] { get; }
    }

    /// <summary>Plain prices by order item id.</summary>
    public sealed class OrderPrices : IOrderPrices
    {
        private readonly Dictionary<Guid, OrderEntryPrice> prices = new Dictionary<Guid, OrderEntryPrice>();

        public OrderEntryPrice this[IOrderEntry orderEntry]
        {
            get
            {
                OrderEntryPrice price;
                return prices.TryGetValue(orderEntry.Id, out price) ? price : new OrderEntryPrice(0m, 0m);
            }
        }

        public void Set(IOrderEntry orderEntry, decimal price)
        {
            prices[orderEntry.Id] = new OrderEntryPrice(price, price * orderEntry.Amount);
        }
    }
}
