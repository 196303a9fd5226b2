using System.Linq;
using Brarovo.CashServer.Data.Entities.CashServerEntities.Discounts;
using Brarovo.CashServer.PaymentSystem.jalneLio;
using Brarovo.CashServer.PaymentSystem.jalneLio.Evtazo;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Front.Common.Ui;
using Brarovo.Front.Common.Ui.MvcFramework;
using Brarovo.Front.Model;
using FrontHost;
using Xunit;

namespace JalneLio.Tests
{
    /// <summary>Card swipes on an order and on the order-edit screen, the card parsers, discounts and campaigns.</summary>
    public class CardTests
    {
        private static Front StartOnline()
        {
            var front = TestFront.Start("cards-guests.xml");
            // If the wait or the tick fails, the host is disposed before the exception goes on, so
            // a failed start does not leave a running front behind the test.
            try
            {
                TestFront.WaitFor(() => JalneLioServiceFacade.Instance.IsJalneLioAvailable());
                // The front settings (card masks) come with the minute's settings refresh.
                front.Execute("tick minute");
                return front;
            }
            catch
            {
                front.Dispose();
                throw;
            }
        }

        /// <summary>The card of the order's loyalty bonus as "id type", null without a bonus.</summary>
        private static string BonusCard(Front front)
        {
            // SingleOrDefault gives null when the order has no loyalty bonus and throws if it has
            // more than one, so every caller also checks that there is at most one bonus.
            var identity = front.Order.BonusItems.OfType<JalneLioBonus>().SingleOrDefault()?.JalneLioCardIdentity;
            return identity == null ? null : identity.ExternalId + " " + identity.ExternalIdType;
        }

        private static bool Swipe(string track1, string track2)
        {
            // Track 3 is always null here. The result tells whether some card handler took the
            // swipe, which the tests assert as true or false.
            return MainControllerInstance.Instance.CardProcessor.Swipe(new MagnetTrackData(track1, track2, null));
        }

        [Fact]
        public void SwipeOnOrderGivesTheGuestsDiscountAndBonus()
        {
            using (var front = StartOnline())
            {
                front.Execute("order Soup=200 Steak=300");
                Assert.True(Swipe(null, "8641864000000001"));

                Assert.Equal("8641864000000001 CardNumber", BonusCard(front));
                var discount = front.Order.Discounts.Items.OfType<JalneLioDiscountItem>().Single();
                Assert.Equal(10m, discount.Percent);
                // The order totals 500 (Soup 200 plus Steak 300), so the guest's 10% gives 50 once
                // the discounts are applied.
                Assert.Equal(50m, ServiceFactory.Instance.Discounts.ApplyOrGetFixedDiscounts(front.Order).Sum(d => d.GetDiscountSum()));
            }
        }

        [Fact]
        public void AnotherGuestsCardReplacesTheDiscount()
        {
            using (var front = StartOnline())
            {
                front.Execute("order Soup=200 Steak=300");
                Swipe(null, "8641864000000001");
                // The second guest's card arrives while the first guest's discount is on the
                // order. Single below shows that the discount is replaced, not added, and the 5%
                // one wins.
                Swipe(null, "8641864300000002");

                Assert.Equal(5m, front.Order.Discounts.Items.OfType<JalneLioDiscountItem>().Single().Percent);
                Assert.Equal("8641864300000002 CardNumber", BonusCard(front));
            }
        }

        [Theory]
        [InlineData("2980000000010")] // EAN-13 with the Evtazo prefix 298
        [InlineData("6048090000000001")] // 16 digits with the Evtazo bonus BIN 604809
        public void EvtazoCardFindsTheGuestsLoyaltyCard(string track)
        {
            using (var front = StartOnline())
            {
                front.Execute("order Tea=100");
                Assert.True(Swipe(null, track));

                Assert.StartsWith(track + " ", BonusCard(front));
                // The service must have been asked in the jalneLioEvtazo number mode with Cashier
                // as operator, and the raw track must appear in the call.
                Assert.Contains(front.Service.State.Calls, call => call.Contains("number=jalneLioEvtazo;") && call.EndsWith("operator=Cashier") && call.Contains(track));
            }
        }

        [Fact]
        public void EvtazoBonusCardsPrintableNumberIsAValidEan13()
        {
            using (StartOnline())
            {
                // The parser is used directly, without a swipe, to read the identity it builds
                // from a 16-digit track with the bonus BIN.
                var card = (EvtazoCard)new EvtazoCardParser().Parse(new MagnetTrackData(null, "6048090000000001", null));

                // The printable number keeps the prefix 298 and ends in 3, the EAN-13 check digit
                // of 298000000000.
                Assert.Equal("2980000000003", card.Identity.PrintableUserId);
            }
        }

        [Fact]
        public void ScannedCodeMatchingTheBarcodeMaskIsLookedUp()
        {
            using (var front = StartOnline())
            {
                front.Execute("order Tea=100");
                // With the first track set to "<barcode>", the 8 digits are matched against the
                // barcode mask and looked up as a Barcode id rather than a card number.
                Assert.True(Swipe("<barcode>", "46001234"));

                Assert.Equal("46001234 Barcode", BonusCard(front));
            }
        }

        [Fact]
        public void SwipeWithoutOrderLooksTheCardUpAndNoOneTakesIt()
        {
            using (var front = StartOnline())
            {
                // With no selected order, no handler takes the card, so the swipe returns false
                // even though the card is known.
                ModelFactoryBase.Instance.AllOrders.SelectedOrderInfo = null;
                Assert.False(Swipe(null, "8641864000000001"));

                // The authorized and the preliminary payments parsers both look the card up.
                Assert.Equal(2, front.Service.State.Calls.Count(call => call.StartsWith("AuthorizeUserFromTerminal number=8641864000000001 ")));
            }
        }

        [Fact]
        public void CardTheServiceDoesNotKnowLeavesTheOrderAlone()
        {
            using (var front = StartOnline())
            {
                front.Execute("order Tea=100");
                // The service knows no guest for this track, so the swipe is refused and the order
                // gets neither a bonus nor a discount.
                Assert.False(Swipe(null, "77779999"));

                Assert.Null(BonusCard(front));
                Assert.Empty(front.Order.Discounts.Items);
            }
        }

        [Fact]
        public void OfflineCardMatchingAMaskGetsTheBonusOnly()
        {
            using (var front = StartOnline())
            {
                front.Execute("service stop");
                // The plug-in pings at most every 15 seconds.
                TestFront.WaitFor(() =>
                {
                    // Each poll moves the clock on five seconds, so the plug-in's next ping finds
                    // the stopped service within a few rounds.
                    front.Execute("tick 5s");
                    return !JalneLioServiceFacade.Instance.IsJalneLioAvailable();
                }, 30);
                Assert.False(JalneLioServiceFacade.Instance.IsJalneLioAvailable());
                front.Execute("order Tea=100");

                // With the service unreachable, the card is still matched by its mask. That gives
                // the bonus identity but no discount.
                Assert.True(Swipe(null, "8641864000000001"));
                Assert.Equal("8641864000000001 CardNumber", BonusCard(front));
                Assert.Empty(front.Order.Discounts.Items);

                // A track no parser takes: no mask matches it and the host's magnet card goes to no one.
                Assert.False(Swipe(null, "12345"));
            }
        }

        [Fact]
        public void SwipeOnOrderEditScreenAddsTheBonusAndTriesTheKeyword()
        {
            using (var front = StartOnline())
            {
                front.Execute("order Tea=100");
                front.Execute("edit");
                Assert.True(Swipe(null, "8641864000000001"));
                front.Execute("leave");

                Assert.Equal("8641864000000001 CardNumber", BonusCard(front));
                Assert.Contains(front.Service.State.Calls, call => call.StartsWith("TryActivateKeyword"));
                // The order-edit screen's handler takes the card: no discount is put on the order there.
                Assert.Empty(front.Order.Discounts.Items);
            }
        }

        [Fact]
        public void CollectingCampaignsAsksTheServiceForTheOrdersDiscounts()
        {
            using (var front = StartOnline())
            {
                front.Execute("order Soup=200 Steak=300");
                front.Execute("edit");
                Swipe(null, "8641864000000001");
                front.Execute("leave");

                var collection = new DiscountMarketingCampaignsCollection(front.Order);
                // The handler is called directly with a null sender. The collection it fills is
                // read back as a single campaign worth 50, 10% of the 500 order.
                Events.OnCollectJalneLioDiscountMarketingCampaigns(null, collection);

                var campaign = collection.Campaigns.Single();
                Assert.Equal("Card 10%", campaign.Name);
                Assert.Equal(50m, campaign.TotalDiscount);
            }
        }
    }
}
