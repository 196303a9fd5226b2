// FrontHost: the card reader and barcode scanner, the order screen's card handling, the order-edit
// screen and collecting an order's discounts.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Common.Ui;
using Brarovo.Front.Common.Ui.MvcFramework;

namespace FrontHost
{
    public sealed partial class Front
    {
        private readonly HashSet<BasePaymentAction> listenedActions = new HashSet<BasePaymentAction>();

        partial void AddCardCommands()
        {
            commands.Add("swipe", args => Swipe(new MagnetTrackData(null, string.Join(" ", args), null)));
            commands.Add("scan", Scan);
            commands.Add("edit", args => ChangeScreen(new OrderEditScreen(new FrontOrder(Order.Id))));
            commands.Add("leave", args => ChangeScreen(new NamedScreen("Orders")));
            commands.Add("discounts", args => CollectDiscounts());

            // The host's order screen takes the card swipes for the order it opens.
            var openOrder = commands["order"];
            commands["order"] = args =>
            {
                openOrder(args);
                OpenOrderScreen();
            };
        }

        /// <summary>The order screen holds the opened order: the payment actions get the swipes for it.</summary>
        private void OpenOrderScreen()
        {
            foreach (var action in ServiceFactory.Instance.PaymentActions.Actions)
            {
                if (listenedActions.Add(action))
                {
                    action.BonusItemAdded += (sender, e) => ChangeOrder("bonus added: " + e.Value.Name, () =>
                    {
                        Order.BonusItems.RemoveAll(b => b.GetType() == e.Value.GetType());
                        Order.BonusItems.Add(e.Value);
                    });
                    action.BonusItemRemoved += (sender, e) => ChangeOrder("bonus removed: " + e.Value.Name, () => Order.BonusItems.Remove(e.Value));
                    action.NewPaymentItemAdded += (sender, e) => ChangeOrder(string.Format("payment added: {0} {1:0.00}", e.Value.Type.Name, e.Value.Sum), () => Order.Payments.Add(e.Value));
                    action.NewPaymentTypeWithCardInfoToAdd += (sender, e) => Console.WriteLine("[order] payment with {0} offered for the card", e.Value1.Name);
                }

                action.UnSubscribeToCardSlide();
                action.SubscribeToCardSlide(Order);
            }
        }

        /// <summary>The host stops: the order screen no longer takes swipes.</summary>
        partial void CloseOrderScreen()
        {
            foreach (var action in listenedActions)
            {
                action.UnSubscribeToCardSlide();
            }
        }

        private void ChangeOrder(string what, Action change)
        {
            change();
            Order.Save(Order.LastSaveToken);
            Console.WriteLine("[order] " + what);
        }

        /// <summary>scan CODE | scan qr CODE: the barcode scanner reads a code.</summary>
        private void Scan(string[] args)
        {
            var qr = args.Length > 1 && args[0].Equals("qr", StringComparison.OrdinalIgnoreCase);
            Swipe(new MagnetTrackData(qr ? "<qrcode>" : "<barcode>", args.Last(), null));
        }

        private void Swipe(MagnetTrackData track)
        {
            MainControllerInstance.Instance.CardProcessor.Swipe(track);
            ShowOrder();
        }

        private void ChangeScreen(IScreen screen)
        {
            Console.WriteLine("[screen] " + (screen is OrderEditScreen ? "order edit #" + Order.Number : ((NamedScreen)screen).Name));
            Notifications.ChangeScreen(screen);
        }

        /// <summary>The host collects the order's marketing campaigns (before the bill) and shows them.</summary>
        private void CollectDiscounts()
        {
            var collection = new DiscountMarketingCampaignsCollection(Order);
            Events.OnCollectJalneLioDiscountMarketingCampaigns(this, collection);
            foreach (var campaign in collection.Campaigns ?? new List<DiscountMarketingCampaign>())
            {
                Console.WriteLine("[campaign] {0} {1:0.00}", campaign.Name, campaign.TotalDiscount);
            }

            Console.WriteLine("[campaigns] total discount {0:0.00}", collection.TotalDiscount);
        }
    }
}
