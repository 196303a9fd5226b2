using System;
using System.Linq;
using Brarovo.CashServer.PaymentSystem.jalneLio;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using FrontHost;
using jalneLio.Service.Contracts.Front.Data;
using Xunit;

namespace JalneLio.Tests
{
    public class PaymentTests
    {
        private const string AnnasCard = "8641502620457310";

        [Fact]
        public void PayTakesTheSumFromTheGuestsWallet()
        {
            using (var front = StartOnline())
            {
                var payment = AddLoyaltyPayment(front, 300m).Cast<ICardPaymentItem>().Single();

                front.Execute("pay");

                Assert.Equal(PaymentItemStatus.Processed, payment.Status);
                Assert.Equal(200m, front.Service.State.GetBalance(AnnasCard));
            }
        }

        [Fact]
        public void PayOverTheGuestsMaximumIsRefusedAndTakesNothing()
        {
            using (var front = StartOnline())
            {
                var payment = AddLoyaltyPayment(front, 600m).Cast<ICardPaymentItem>().Single();

                var message = payment.ValidateSum(front.Order, payment.Sum);
                front.Execute("pay");

                Assert.Equal("Insufficient funds on the card.", message);
                Assert.Equal(PaymentItemStatus.New, payment.Status);
                Assert.Equal(500m, front.Service.State.GetBalance(AnnasCard));
                Assert.DoesNotContain(front.Service.State.Calls, call => call.StartsWith("Pay "));
            }
        }

        [Fact]
        public void StornoOfThePaymentGivesTheSumBack()
        {
            using (var front = StartOnline())
            {
                var payment = AddLoyaltyPayment(front, 300m).Cast<ICardPaymentItem>().Single();
                front.Execute("pay");

                front.Execute("paystorno");

                Assert.Equal(PaymentItemStatus.Storned, payment.Status);
                TestFront.WaitFor(() => front.Service.State.GetBalance(AnnasCard) == 500m);
                Assert.Equal(500m, front.Service.State.GetBalance(AnnasCard));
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

        private static Front StartOnline()
        {
            var front = TestFront.Start();
            TestFront.WaitFor(() => ServiceFactory.Instance.StatusBar.Items.Any(i => !i.HasProblem));
            return front;
        }

        /// <summary>An order of 950 with a Solvonor payment for Anna's card, made as the plug-in's card processing makes it.</summary>
        /// <remarks>Host types stay out of the signatures of this class: xunit would load them before the contracts (see TestFront).</remarks>
        private static System.Collections.IEnumerable AddLoyaltyPayment(Front front, decimal sum)
        {
            front.Execute("order Soup=250 Steak=700");
            var payment = new JalneLioPaymentItem(Guid.NewGuid(), front.PaymentType, sum, new JalneLioCardIdentity(AnnasCard, JalneLioExternalIdType.CardNumber), null, null);
            front.Order.Payments.Add(payment);
            return front.Order.Payments;
        }
    }
}
