// FrontHost: paying an order in cash (the change step) and paying or cancelling the top-up order on the cash page.
using System;
using System.Globalization;
using System.Linq;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.Front.Common.MessageBox;
using Brarovo.Front.Controllers.Core;

namespace FrontHost
{
    public sealed partial class Front
    {
        public CashPaymentType Cash { get; } = new CashPaymentType(Guid.NewGuid(), "Cash");

        /// <summary>The top-up order the cash page holds, or null.</summary>
        public OrderEntity CashPageOrder => ViewManager.Instance.CashPageOrder as OrderEntity;

        partial void AddTopUpCommands()
        {
            commands.Add("cash", PayCash);
            commands.Add("topup", TopUp);
        }

        /// <summary>cash SUM [1|2|3]: the guest pays the current order with SUM in cash; the change question is answered with the variant typed.</summary>
        private void PayCash(string[] args)
        {
            if (args.Length > 1)
            {
                ViewManager.Instance.MessageBox.EnqueueAnswer((MessageBoxVariants)(int.Parse(args[1], CultureInfo.InvariantCulture) - 1));
            }

            ServiceFactory.Instance.Payment.PayOrder(Order, new PaymentItem(Guid.NewGuid(), Cash, decimal.Parse(args[0], CultureInfo.InvariantCulture)), null);
            ShowOrder();
        }

        /// <summary>topup pay [cash|Solvonor]: pays the order on the cash page in full; topup cancel: cancels its top-up.</summary>
        private void TopUp(string[] args)
        {
            var order = CashPageOrder;
            if (order == null)
            {
                Console.WriteLine("[cash page] no order");
                return;
            }

            if (args.Length > 0 && args[0] == "cancel")
            {
                ServiceFactory.Instance.Payment.CancelServiceItems(order, null);
            }
            else
            {
                var byLoyalty = args.Length > 1 && args[1].Equals(PaymentType.Name, StringComparison.OrdinalIgnoreCase);
                var payment = byLoyalty ? PaymentType.CreatePaymentItem(Guid.NewGuid()) : new PaymentItem(Guid.NewGuid(), Cash, 0m);
                payment.Sum = order.GetResultSum();
                ServiceFactory.Instance.Payment.PayOrder(order, payment, null);
            }

            Console.WriteLine("[cash page] order #{0} {1}, {2}, paid {3}", order.Number, order.Status, string.Join(", ", order.Items.Select(i => i.Dish.Name + " " + order.GetPrices()[i].Cost.ToString("0.00", CultureInfo.InvariantCulture))), string.Join(", ", order.Payments.Select(p => p.Type.Name + " " + p.Sum.ToString("0.00", CultureInfo.InvariantCulture))));
            foreach (var operation in Service.State.Operations.Where(o => string.Equals(o.OrderId, order.Id.ToString(), StringComparison.OrdinalIgnoreCase)))
            {
                var guest = Service.State.Guests.First(g => g.Id == operation.GuestId);
                Console.WriteLine("[service] {0}; {1}: {2}", operation, guest.Name, string.Join(", ", guest.Wallets));
            }
        }
    }
}
