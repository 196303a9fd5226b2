// FrontHost: the bill, paying in cash and closing, storno, split by cash registers, bill cancelled.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Brarovo.CashServer.Agent.Print;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.LockInfo;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.Framework.Common.Print.Tags.Xml;
using Brarovo.Front.Api.Data.Orders;

namespace FrontHost
{
    public sealed partial class Front
    {
        partial void AddCloseCommands()
        {
            commands.Add("bill", args => PrintBill());
            commands.Add("close", args => PayInCashAndClose());
            commands.Add("storno", args => StornoOrder());
            commands.Add("split", args => SplitOrder());
            commands.Add("cancelbill", args => CancelBill());
            commands.Add("app", args => Service.StandIn.EnterPromoCode(args[0], args[1]));
        }

        // app <promo code> <card>: not the cashier's: the guest enters the bill's promo code in the jalneLio app.

        /// <summary>bill: the order gets its bill, printed with what the plug-ins add before its footer.</summary>
        private void PrintBill()
        {
            var token = new LockedObjectsToken();
            ServiceFactory.Instance.Orders.Bill(Order, ServiceFactory.Instance.Users.ActiveSession.User, null, token);
            var additions = Notifications.PrintBillCheque(Order.Id).Select(c => c.BeforeFooter);
            PrintManager.PrintBill(Order.RestaurantSection, new Doc(ChequeLines("BILL").Concat(additions).ToArray()), true, false);
        }

        /// <summary>close: what is left to pay is paid in cash, the fiscal cheque printed, the order closed.</summary>
        private void PayInCashAndClose()
        {
            var rest = Order.GetResultSum() - Order.Payments.Sum(p => p.Sum);
            if (rest > 0 && !ServiceFactory.Instance.Payment.PayOrder(Order, new PaymentItem(Guid.NewGuid(), Cash, rest), null))
            {
                return;
            }

            var additions = Notifications.PrintCashCheque(Order.Id).Select(c => c.AfterCheque);
            var payments = Order.Payments.Select(p => (object)new Pair(p.Type.Name, Money(p.Sum)));
            PrintManager.PrintReceiptCheque("cash register 1", new Doc(ChequeLines("CHEQUE").Concat(payments).Concat(additions).ToArray()), true);
            ServiceFactory.Instance.Orders.Close(Order, ServiceFactory.Instance.Users.ActiveSession.User, new LockedObjectsToken());
            ShowOrder();
            ShowServiceOrder(Order);
        }

        /// <summary>storno: the closed order is storned.</summary>
        private void StornoOrder()
        {
            ServiceFactory.Instance.Orders.Storno(Order, new LockedObjectsToken());
            Notifications.OnOrderStorned(new FrontOrder(Order.Id));
            ShowOrder();
            ShowServiceOrder(Order);
        }

        /// <summary>split: the order is divided by cash registers, one order per item; the first part becomes the current order.</summary>
        private void SplitOrder()
        {
            var source = Order;
            var parts = ServiceFactory.Instance.Orders.SplitByCashRegisters(source, new LockedObjectsToken());
            Notifications.OnOrderSplitByCashRegisters(source.Id, parts.Select(p => p.Id).ToArray());
            Console.WriteLine("[split] order #{0} into {1}", source.Number, string.Join(", ", parts.Select(p => "#" + p.Number)));
            foreach (var part in parts)
            {
                ShowServiceOrder(part);
            }

            Order = (OrderEntity)parts.First();
            Brarovo.Front.Model.ModelFactoryBase.Instance.AllOrders.SelectedOrderInfo = new Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.Orders.OrderInfoModel(Order.Id);
            ShowOrder();
        }

        /// <summary>cancelbill: the order's bill is cancelled; the order is open again.</summary>
        private void CancelBill()
        {
            ServiceFactory.Instance.Orders.CancelBill(Order, new LockedObjectsToken());
            Notifications.OnOrderBillCancelled(new FrontOrder(Order.Id));
            ShowOrder();
            ShowServiceOrder(Order);
        }

        private IEnumerable<object> ChequeLines(string title)
        {
            yield return new Center(title + " #" + Order.Number);
            foreach (var item in Order.Items.Where(i => !i.Deleted))
            {
                yield return new Pair(item.Dish?.Name, Money(Order.GetPrices()[item].Cost));
            }

            yield return new Line();
            yield return new Pair("Total", Money(Order.GetResultSum()));
        }

        /// <summary>What the loyalty service knows of the order: its guest with the bonus balance, the order it was split from.</summary>
        private void ShowServiceOrder(IBaseOrder order)
        {
            var record = Service.State.GetOrder(order.Id.ToString());
            var guest = Service.State.Guests.FirstOrDefault(g => g.Id == record?.GuestId);
            Console.WriteLine("[service] order #{0}: {1}{2}{3}", order.Number,
                guest == null ? "no guest" : guest.Name + ", " + guest.BonusWallet.Name + " balance " + Money(guest.BonusWallet.Balance),
                record?.PaidTime != null ? ", paid" : string.Empty,
                record?.DividedFrom != null ? ", split from #" + ServiceFactory.Instance.FrontEntities.TryGet<IBaseOrderEntity>(Guid.Parse(record.DividedFrom))?.Number : string.Empty);
        }

        private static string Money(decimal sum)
        {
            return sum.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
