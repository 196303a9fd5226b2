// FrontHost: the payment screen, loyalty payments on it, paying the order with them and storno of them.
using System;
using System.Globalization;
using System.Linq;
using Brarovo.CashServer.PaymentSystem.jalneLio;
using Brarovo.CashServer.PaymentSystem.JalneLio;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.LockInfo;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Front.Common.MessageBox;
using Brarovo.Front.Controllers.Core;

namespace FrontHost
{
    public sealed partial class Front
    {
        /// <summary>The cash register's open session the payments are made in.</summary>
        public ICafeSession CafeSession { get; } = new CafeSession(Guid.NewGuid(), new CashRegister(Guid.NewGuid(), 1));

        partial void AddPaymentCommands()
        {
            commands.Add("payscreen", args => GoToPaymentScreen());
            commands.Add("payment", AddLoyaltyPayment);
            commands.Add("pay", args => PayWithCards());
            commands.Add("paystorno", args => StornoCardPayments());
            commands.Add("balance", args => ShowGuestBalance());
            commands.Add("apppay", args => Service.StandIn.ChooseAppPayment(Order.Id.ToString(), args[0], decimal.Parse(args[1], CultureInfo.InvariantCulture)));
        }

        /// <summary>payscreen: the cashier goes to the payment screen; the payment actions are told on the way.</summary>
        private void GoToPaymentScreen()
        {
            var token = new LockedObjectsToken();
            foreach (var action in ServiceFactory.Instance.PaymentActions.Actions)
            {
                action.OnNavigatingToPaymentScreen(Order.Id, token);
            }

            ShowPayments();
        }

        /// <summary>payment TRACK [SUM]: a Solvonor payment; the guest swipes TRACK in its card popup, the cashier accepts the sum offered, then types SUM.</summary>
        private void AddLoyaltyPayment(string[] args)
        {
            // The card popup takes the guest's card from the parser of this payment system.
            var track = new MagnetTrackData(null, args[0], null);
            var card = ServiceFactory.Instance.CardParsers.Parsers.Select(parser => parser.Parse(track)).OfType<JalneLioCard>().FirstOrDefault();
            if (card == null)
            {
                Console.WriteLine("[card] not a card of this payment system: {0}", args[0]);
                return;
            }

            ViewManager.Instance.EnqueuePopupResult(card);
            ViewManager.Instance.EnqueuePopupResult(DialogResult.OK);
            var payment = PaymentType.CreatePaymentItem(Guid.NewGuid());
            if (((IJalneLioPaymentItem)payment).Initialize(Order, PaymentCreationPath.Manual, false, true))
            {
                Order.Payments.Add(payment);
                if (args.Length > 1)
                {
                    var sum = decimal.Parse(args[1], CultureInfo.InvariantCulture);
                    var error = ((ICardPaymentItem)payment).ValidateSum(Order, sum);
                    if (string.IsNullOrEmpty(error))
                    {
                        payment.Sum = sum;
                    }
                    else
                    {
                        ViewManager.Instance.MessageBox.ShowError(error);
                    }
                }
            }

            ShowPayments();
        }

        /// <summary>pay: the order's new card payments are checked, made and completed, one after another; a refusal stops it.</summary>
        private void PayWithCards()
        {
            var token = new LockedObjectsToken();
            foreach (var payment in Order.Payments.OfType<ICardPaymentItem>().Where(p => p.Status == PaymentItemStatus.New).ToList())
            {
                var error = payment.ValidateSum(Order, payment.Sum);
                if (!string.IsNullOrEmpty(error))
                {
                    ViewManager.Instance.MessageBox.ShowError(error);
                    break;
                }

                try
                {
                    payment.Process(Order, token, CafeSession, ServiceFactory.Instance.Users.ActiveSession.User, null);
                }
                catch (Exception e)
                {
                    ViewManager.Instance.MessageBox.ShowError(e.Message);
                    break;
                }

                var record = payment.Complete() as CardOrderTransaction;
                Console.WriteLine("[payment record] {0:0.00} card {1} ({2}, {3})", record.Sum, record.CardNumber, record.CardTypeName, record.CardOwnerCompany);
            }

            Order.Save(token);
            ShowPayments();
        }

        /// <summary>paystorno: storno of the order's processed card payments.</summary>
        private void StornoCardPayments()
        {
            foreach (var payment in Order.Payments.OfType<ICardPaymentItem>().Where(p => p.Status == PaymentItemStatus.Processed).ToList())
            {
                payment.Storno(Order, CafeSession, ServiceFactory.Instance.Users.ActiveSession.User);
            }

            Order.Save(new LockedObjectsToken());
            ShowPayments();
        }

        private void ShowPayments()
        {
            ShowOrder();
            ShowGuestBalance();
        }

        /// <summary>balance: the wallets of the guest the service has bound the order to.</summary>
        private void ShowGuestBalance()
        {
            var bound = Order == null ? null : Service.State.GetOrder(Order.Id.ToString());
            var guest = bound?.GuestId == null ? null : Service.State.Guests.First(g => g.Id == bound.GuestId);
            Console.WriteLine(guest == null ? "[service] the order is bound to no guest" : "[service] " + guest.Name + ": " + string.Join(", ", guest.Wallets));
        }
    }
}
