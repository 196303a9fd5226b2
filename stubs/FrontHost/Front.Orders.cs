// FrontHost: opening an order with items and showing the current order.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.Orders;
using Brarovo.Front.Model;

namespace FrontHost
{
    public sealed partial class Front
    {
        private readonly Dictionary<string, IProduct> products = new Dictionary<string, IProduct>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The order the cashier works on.</summary>
        public OrderEntity Order { get; private set; }

        private void AddOrderCommands()
        {
            commands.Add("order", OpenOrder);
            commands.Add("show", args => ShowOrder());
        }

        /// <summary>order Name=price [Name=price ...]: a new order with one of each item, selected on screen.</summary>
        private void OpenOrder(string[] items)
        {
            var services = ServiceFactory.Instance;
            using (var locked = services.Orders.GetNewOrder(services.Users.ActiveSession.User, services.Orders.DefaultOrderType))
            {
                Order = (OrderEntity)locked.Target;
                foreach (var item in items)
                {
                    var parts = item.Split('=');
                    services.Orders.AddItem(Order, services.Orders.GetNewProductOrderItem(Guid.NewGuid(), GetProduct(parts[0], decimal.Parse(parts[1], CultureInfo.InvariantCulture)), Order.RestaurantSection));
                }

                Order.Save(locked.LockedObjects);
            }

            ModelFactoryBase.Instance.AllOrders.SelectedOrderInfo = new OrderInfoModel(Order.Id);
            ShowOrder();
        }

        private IProduct GetProduct(string name, decimal price)
        {
            IProduct product;
            if (!products.TryGetValue(name, out product))
            {
                product = products[name] = new Product(Guid.NewGuid(), (products.Count + 1).ToString(CultureInfo.InvariantCulture), name);
                ServiceFactory.Instance.ServerEntities.AddOrUpdate(product.Id, product);
            }

            ServiceFactory.Instance.PriceList.SetPrice(product, price);
            return product;
        }

        private void ShowOrder()
        {
            if (Order == null)
            {
                Console.WriteLine("[order] none");
                return;
            }

            Console.WriteLine("[order] #{0} {1}, sum {2:0.00}, to pay {3:0.00}", Order.Number, Order.Status, Order.Items.Sum(item => Order.GetPrices()[item].Cost), Order.GetResultSum());
            foreach (var item in Order.Items)
            {
                Console.WriteLine("  item {0} {1:0.00}", item.Dish?.Name, Order.GetPrices()[item].Cost);
            }

            foreach (var discount in ServiceFactory.Instance.Discounts.ApplyOrGetFixedDiscounts(Order))
            {
                Console.WriteLine("  discount {0} {1:0.00}", discount.Discount.Type.Name, discount.GetDiscountSum());
            }

            foreach (var bonus in Order.BonusItems)
            {
                Console.WriteLine("  bonus {0}", bonus);
            }

            foreach (var payment in Order.Payments)
            {
                Console.WriteLine("  payment {0} {1:0.00} {2}", payment.Type.Name, payment.Sum, payment.Status);
            }
        }
    }
}
