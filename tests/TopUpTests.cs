/*
 * Covers putting a guest's change on her card. StartWithCardOnOrder makes an order, swipes
 * AnnaCard and fetches the front settings; the "cash" command then takes cash and a change option.
 * After that, front.CashPageOrder is either a new top-up order or still the original one. The
 * tests pay, refuse and cancel that top-up, and check the card balance kept by the service (500 at
 * start), the Refill operation and the printed cheque.
 */
using System;
using System.Linq;
using Brarovo.CashServer.Agent.Print;
using Brarovo.CashServer.PaymentSystem.jalneLio;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data.Orders;
using FrontHost;
using JalneLio.ServiceStandIn;
using Xunit;

namespace JalneLio.Tests
{
    /// <summary>Top-up of a guest's wallet: the change put on the card, the top-up order paid, refused and cancelled.</summary>
    public class TopUpTests
    {
        private const string AnnaCard = "8641502620457310";

        [Fact]
        public void ChangePutOnTheCardBecomesATopUpAddedOnceWithItsCheque()
        {
            using (var front = StartWithCardOnOrder())
            {
                var printed = PrintManager.Printed.Count;
                // 1000 in cash on 387.00 leaves 613 change; with option 3, 600 goes back in notes
                // of 100 and the 13 left over becomes the top-up.
                front.Execute("cash 1000 3");
                var topUp = front.CashPageOrder;
                // The top-up is a separate order from the one being paid.
                Assert.NotEqual(front.Order.Id, topUp.Id);
                Assert.Equal(13m, topUp.GetResultSum());
                Assert.Equal("Wallet top-up", topUp.Items.Single().Dish.Name);
                // The balance stays at 500 until the top-up is paid.
                Assert.Equal(500m, front.Service.State.GetBalance(AnnaCard));

                front.Execute("topup pay");

                // 500 + 13 = 513.
                Assert.Equal(513m, front.Service.State.GetBalance(AnnaCard));
                Assert.Equal(13m, TopUpOperations(front, topUp).Single(o => o.Kind == OperationKinds.Refill).Sum);
                var cheque = PrintManager.Printed.Skip(printed).First();
                Assert.Contains("Card replenishment", cheque);
                // Only the last four digits of the card are shown.
                Assert.Contains("Card: ************7310", cheque);
                Assert.Contains("Sum  13.00", cheque);
            }
        }

        [Fact]
        public void TopUpOfAnOrderWithNoWaiterPrintsItsCheque()
        {
            using (var front = StartWithCardOnOrder())
            {
                front.Execute("cash 1000 3");
                // With no waiter on the top-up order, the cheque must still print.
                front.CashPageOrder.Waiter = null;
                var printed = PrintManager.Printed.Count;

                front.Execute("topup pay");

                Assert.Contains("Card replenishment", PrintManager.Printed.Skip(printed).FirstOrDefault());
            }
        }

        [Fact]
        public void TopUpPaidWithTheLoyaltyPaymentTypeIsRefused()
        {
            using (var front = StartWithCardOnOrder())
            {
                front.Execute("cash 1000 2");
                // Paying the top-up with the Solvonor payment type leaves no payment, no operation
                // and the balance at 500.
                front.Execute("topup pay Solvonor");

                Assert.Empty(front.CashPageOrder.Payments);
                Assert.Empty(TopUpOperations(front, front.CashPageOrder));
                Assert.Equal(500m, front.Service.State.GetBalance(AnnaCard));
            }
        }

        [Fact]
        public void CancelledTopUpIsAbortedAtTheService()
        {
            using (var front = StartWithCardOnOrder())
            {
                front.Execute("cash 1000 2");
                front.Execute("topup pay");
                // Option 2 puts all 613 of the change on the card: 500 + 613 = 1113.
                Assert.Equal(1113m, front.Service.State.GetBalance(AnnaCard));

                front.Execute("topup cancel");

                Assert.Contains("Abort order=" + front.CashPageOrder.Id, front.Service.State.Calls);
                // The abort brings the balance back to 500.
                Assert.Equal(500m, front.Service.State.GetBalance(AnnaCard));
            }
        }

        [Fact]
        public void ChangeTakenInCashMakesNoTopUp()
        {
            using (var front = StartWithCardOnOrder())
            {
                var cashPageOrder = front.CashPageOrder;
                front.Execute("cash 1000 1");

                // With option 1 the page keeps the same order, so no top-up order was made.
                Assert.Same(cashPageOrder, front.CashPageOrder);
                Assert.DoesNotContain(front.Service.State.Calls, call => call.StartsWith("RefillBalance", StringComparison.Ordinal));
            }
        }

        [Fact]
        public void ChangeBelowTheSmallestNoteIsOfferedWholeOnTheCard()
        {
            using (var front = StartWithCardOnOrder())
            {
                front.Execute("cash 450 2");

                // 450 − 387 = 63 of change, below the smallest note of 100, so all 63 is offered
                // on the card.
                Assert.Equal(63m, front.CashPageOrder.GetResultSum());
            }
        }

        /// <summary>
        /// An order of 430.00 with Anna's card swiped on it (her 10% discount: 387.00 to pay), after the front settings
        /// (change may go on the card, smallest note 100) were fetched.
        /// </summary>
        private static Front StartWithCardOnOrder()
        {
            var front = TestFront.Start();
            // Waits only for a first status item to appear, not for it to read online.
            TestFront.WaitFor(() => ServiceFactory.Instance.StatusBar.Items.Any());
            // The minute tick fetches the front settings that the change options depend on.
            front.Execute("tick minute");
            front.Execute("order Soup=350 Tea=80");
            front.Execute("swipe " + AnnaCard);
            return front;
        }

        private static LoyaltyOperation[] TopUpOperations(Front front, OrderEntity topUp)
        {
            // The stored order id text is compared with the Guid's text ignoring case.
            return front.Service.State.Operations.Where(o => string.Equals(o.OrderId, topUp.Id.ToString(), StringComparison.OrdinalIgnoreCase)).ToArray();
        }
    }
}
