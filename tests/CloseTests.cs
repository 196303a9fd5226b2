using System;
using System.Linq;
using Brarovo.CashServer.Data.Entities.Events;
using Brarovo.CashServer.Services;
using Brarovo.Framework.Common.CardProcessor;
using FrontHost;
using Xunit;

namespace JalneLio.Tests
{
    /// <summary>Order close (bonus, paid-order registration, cheque footers), storno, split and bill cancelled, from FrontHost's commands.</summary>
    public class CloseTests
    {
        /// <summary>Anna Petrova's barcode card (guests.xml): 5% bonus, 500.00 on the bonus wallet.</summary>
        private const string AnnasCard = "50010011";

        private static Front StartWithOrder(bool swipeAnnasCard)
        {
            var front = TestFront.Start();
            // Waiting for this status text makes sure the plug-in has reached the service before
            // the order is opened.
            TestFront.WaitFor(() => ServiceFactory.Instance.StatusBar.Items.Any(i => i.Text == "Solvonor: online"));
            // The front settings (barcode prefix, card masks) come with the minute's settings refresh.
            front.Execute("tick minute");
            front.Execute("order Soup=250 Steak=650");
            if (swipeAnnasCard)
            {
                // The swipe goes to the front's own card processor, which binds Anna to the order
                // before any command runs.
                Brarovo.Front.Controllers.CardProcessor.Instance.Swipe(new MagnetTrackData(null, AnnasCard, null));
            }

            return front;
        }

        /// <summary>The bonus events queued for the order: sum, cancelled. (No host types in member signatures: xunit's discovery
        /// would load the host's assembly before the contracts, which Mono's WCF needs first.)</summary>
        private static Tuple<decimal, bool>[] BonusEvents(Guid orderId)
        {
            // Only the bonus events of the given order are kept, in queue order, so Last gives the
            // newest one.
            return ServiceFactory.Instance.CashServer.UpdateTasksQueueManager.Queued.OfType<OrderBonusEventEntity>().Where(e => e.OrderId == orderId).Select(e => Tuple.Create(e.Sum, e.IsCancelled)).ToArray();
        }

        private static int CallsCount(Front front, string operation)
        {
            // Calls are matched by their start, the operation followed by the order id, ignoring
            // case. front.Order is read at each call, so after a split the count uses the order
            // the front then holds.
            return front.Service.State.Calls.Count(c => c.StartsWith(operation + " order=" + front.Order.Id, StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void ClosingWithTheGuestsCardGivesTheBonusOnceAndTheCashChequeShowsIt()
        {
            using (var front = StartWithOrder(swipeAnnasCard: true))
            {
                front.Execute("bill");
                // Run returns the printed text of the command, here the cash cheque.
                var cheque = TestFront.Run(front, "close");

                Assert.Equal(545.00m, front.Service.State.GetBalance(AnnasCard));
                Assert.Contains("Bonus credited (5%)  45.00", cheque);
                // Asked once: the fiscal cheque asked, so the close does not ask again.
                Assert.Equal(1, CallsCount(front, "AddBonus"));
                // One event of 45 is queued, matching the single AddBonus call.
                Assert.Equal(45m, BonusEvents(front.Order.Id).Single().Item1);
            }
        }

        [Fact]
        public void PaidOrderWithoutCardIsRegisteredAndTheGuestWhoEnteredItsPromoCodeGetsOneBonusEvent()
        {
            using (var front = StartWithOrder(swipeAnnasCard: false))
            {
                front.Execute("bill");
                // The service's promo code for the order is entered for Anna after the bill, so
                // the close can credit her without a swiped card.
                front.Service.StandIn.EnterPromoCode(front.Service.State.GetOrder(front.Order.Id.ToString()).PromoCode, AnnasCard);
                front.Execute("close");

                Assert.Equal(1, CallsCount(front, "RegisterPaidOrder"));
                Assert.Equal(545.00m, front.Service.State.GetBalance(AnnasCard));
                Assert.Single(front.Order.BonusItems);
                Assert.Equal(45m, BonusEvents(front.Order.Id).Single().Item1);
            }
        }

        [Fact]
        public void BillFooterCarriesThePromoCodeTheServiceIssuedForTheOrder()
        {
            using (var front = StartWithOrder(swipeAnnasCard: false))
            {
                var bill = TestFront.Run(front, "bill");

                var promoCode = front.Service.State.GetOrder(front.Order.Id.ToString()).PromoCode;
                Assert.NotNull(promoCode);
                Assert.Contains("Promo code  " + promoCode, bill);
            }
        }

        [Fact]
        public void StornoAbortsTheOrderAtTheServiceWithdrawsTheBonusAndCancelsItsEvent()
        {
            using (var front = StartWithOrder(swipeAnnasCard: true))
            {
                front.Execute("bill");
                front.Execute("close");
                var printed = TestFront.Run(front, "storno");

                Assert.Equal(1, CallsCount(front, "Abort"));
                // The balance is back to its starting 500, and the newest event for the order is
                // marked cancelled.
                Assert.Equal(500.00m, front.Service.State.GetBalance(AnnasCard));
                Assert.Contains("Bonus withdrawn  45.00", printed);
                Assert.True(BonusEvents(front.Order.Id).Last().Item2);
            }
        }

        [Fact]
        public void SplitByCashRegistersIsRegisteredAndThePartsKeepTheGuest()
        {
            using (var front = StartWithOrder(swipeAnnasCard: true))
            {
                var source = front.Order;
                front.Execute("split");

                // The service records one division whose source is the original order. It yields
                // two parts, one of which is the order the front now holds.
                var split = front.Service.State.DividedOrders.Single();
                Assert.Equal(source.Id, split.ExternalOrderId);
                Assert.Equal(2, split.GeneratedOrders.Length);
                Assert.Contains(split.GeneratedOrders, o => o.ExternalOrderId == front.Order.Id);
                // The guest the service holds for that part is still Anna.
                Assert.Equal("Anna Petrova", front.Service.State.Guests.Single(g => g.Id == front.Service.State.GetOrder(front.Order.Id.ToString()).GuestId).Name);
            }
        }

        [Fact]
        public void CancelledBillUnbindsTheOrderAtTheService()
        {
            using (var front = StartWithOrder(swipeAnnasCard: true))
            {
                front.Execute("bill");
                // The bill binds the swiped guest at the service, so there is a GuestId for the
                // cancel to remove.
                Assert.NotNull(front.Service.State.GetOrder(front.Order.Id.ToString()).GuestId);

                front.Execute("cancelbill");

                Assert.Equal(1, CallsCount(front, "UnbindExternalId"));
                Assert.Null(front.Service.State.GetOrder(front.Order.Id.ToString()).GuestId);
            }
        }
    }
}
