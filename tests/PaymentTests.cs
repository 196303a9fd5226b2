using System;
using System.Linq;
using Brarovo.CashServer.Agent.Print;
using Brarovo.CashServer.PaymentSystem.jalneLio;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using FrontHost;
using Xunit;

namespace JalneLio.Tests
{
    /// <summary>Paying with the loyalty payment type, refusal over the maximum, storno, and the payment screen.</summary>
    public class PaymentTests
    {
        private const string AnnasCard = "8641502620457310";
        private const string BorisCard = "7963279111504482";
        private const string CarlasCard = "1859038933079021";

        [Fact]
        public void PayTakesTheSumFromTheGuestsWallet()
        {
            using (var front = StartOnline())
            {
                front.Execute("order Soup=250 Steak=700");
                front.Execute("payment " + CarlasCard + " 100");

                front.Execute("pay");

                Assert.Equal("100.00 Processed", LoyaltyPayment(front));
                Assert.Equal(20m, front.Service.State.GetBalance(CarlasCard));
            }
        }

        [Fact]
        public void PayOverTheGuestsMaximumIsRefusedAndTakesNothing()
        {
            using (var front = StartOnline())
            {
                front.Execute("order Tea=80");

                var output = TestFront.Run(front, "payment " + BorisCard + " 100");

                Assert.Contains("[message box: error] Insufficient funds on the card.", output);
                Assert.NotEqual("100.00 New", LoyaltyPayment(front));
                Assert.Equal(15m, front.Service.State.GetBalance(BorisCard));
                Assert.DoesNotContain(front.Service.State.Calls, call => call.StartsWith("Pay "));
            }
        }

        [Fact]
        public void StornoOfThePaymentGivesTheSumBack()
        {
            using (var front = StartOnline())
            {
                front.Execute("order Soup=250 Steak=700");
                front.Execute("payment " + CarlasCard + " 100");
                front.Execute("pay");

                front.Execute("paystorno");

                Assert.Equal("100.00 Storned", LoyaltyPayment(front));
                TestFront.WaitFor(() => front.Service.State.GetBalance(CarlasCard) == 120m);
                Assert.Equal(120m, front.Service.State.GetBalance(CarlasCard));
            }
        }

        [Fact]
        public void SumOfAPaymentWithNoCardIsRefusedWithAMessage()
        {
            using (var front = StartOnline())
            {
                front.Execute("order Soup=250");
                var payment = (ICardPaymentItem)front.PaymentType.CreatePaymentItem(Guid.NewGuid());

                var message = payment.ValidateSum(front.Order, 100m);

                Assert.False(string.IsNullOrEmpty(message));
                Assert.Null(JalneLioPluginContext.CurrentPreliminaryPaymentItemEditingContext);
            }
        }

        /// <summary>
        /// The payment screen sends the order to the service and rebuilds the loyalty items from its answer: the swipe's
        /// unpaid payment is dropped, the card's bonus and discount stay. The service reports nothing paid on the order
        /// (PaymentSum 0), so no automatic bonus payment is added and no notification cheque is printed.
        /// </summary>
        [Fact]
        public void PaymentScreenUpdatesTheOrderAndRebuildsItsLoyaltyItems()
        {
            using (var front = StartOnline())
            {
                front.Execute("order Soup=250 Steak=700");
                front.Execute("swipe " + AnnasCard);
                Assert.Equal("0.00 New", LoyaltyPayment(front));
                var printed = PrintManager.Printed.Count;

                front.Execute("payscreen");

                Assert.Contains("UpdateOrder order=" + front.Order.Id + " sum=855.0 items=2", front.Service.State.Calls);
                Assert.Null(LoyaltyPayment(front));
                Assert.Equal(AnnasCard, front.Order.BonusItems.OfType<JalneLioBonus>().Single().JalneLioCardIdentity.ExternalId);
                Assert.Single(front.Order.Discounts.Items);
                Assert.Equal(printed, PrintManager.Printed.Count);
            }
        }

        /// <summary>
        /// The bonus the guest chose in the app to pay becomes the order's payment on the payment screen, with
        /// the payment notice on the bill printer; it is charged once, and a second visit adds no second payment.
        /// </summary>
        [Fact]
        public void PaymentScreenAddsTheBonusChosenInTheAppAndPrintsTheNotice()
        {
            using (var front = StartOnline())
            {
                front.Execute("order Soup=250 Steak=700");
                front.Execute("apppay " + AnnasCard + " 200");
                var printed = PrintManager.Printed.Count;

                front.Execute("payscreen");

                Assert.Equal("200.00 New", LoyaltyPayment(front));
                var notice = PrintManager.Printed.Skip(printed).Single();
                Assert.Contains("Order total  855.00", notice);
                Assert.Contains("Paid with bonuses  200.00", notice);
                Assert.Contains("To pay  655.00", notice);

                front.Execute("pay");
                front.Execute("payscreen");

                Assert.Equal("200.00 Processed", LoyaltyPayment(front));
                Assert.Equal(1, front.Service.State.Calls.Count(call => call.StartsWith("Pay ")));
                Assert.Equal(300m, front.Service.State.GetBalance(AnnasCard));
            }
        }

        private static Front StartOnline()
        {
            var front = TestFront.Start();
            TestFront.WaitFor(() => ServiceFactory.Instance.StatusBar.Items.Any(i => i.Text == "Solvonor: online"));
            // The front settings (card masks) come with the minute's settings refresh.
            front.Execute("tick minute");
            return front;
        }

        /// <summary>The order's loyalty payments as "sum status", null when it has none.</summary>
        private static string LoyaltyPayment(Front front)
        {
            var payments = front.Order.Payments.OfType<JalneLioPaymentItem>().Select(p => p.Sum.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + p.Status).ToList();
            return payments.Count == 0 ? null : string.Join(", ", payments);
        }
    }
}
