// Stand-in for the host's MVC events (Brarovo.Front.Common.Ui.MvcFramework.Events): the plug-in views' button events and host events.
using System;
using System.Collections.Generic;
using System.Windows;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.LockInfo;
using Brarovo.CashServer.Services.EntityBuilders.Orders;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Barcodes;
using Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.Products;

namespace Brarovo.Front.Common.Ui.MvcFramework
{
    /// <summary>Event arguments carrying a model.</summary>
    public class ModelEventArgs<TModel> : EventArgs
    {
        public ModelEventArgs(TModel model)
        {
            Model = model;
        }

        public TModel Model { get; }
    }

    /// <summary>Event arguments carrying a model and a value (e.g. an order and its lock token).</summary>
    public class ModelEventArgs<TModel, TValue> : ModelEventArgs<TModel>
    {
        public ModelEventArgs(TModel model, TValue value)
            : base(model)
        {
            Value = value;
        }

        public TValue Value { get; }
    }

    /// <summary>
    /// The host's application-wide events. The button events are raised by the plug-in views' click
    /// handlers (see <see cref="View"/>); host events are raised by FrontHost or a test through the
    /// public On... methods.
    /// </summary>
    public static class Events
    {
        // The views' button events keep their handlers in a dictionary instead of RoutedEventHandler
        // fields: Mono has no PresentationCore, and a field of a WPF type would stop this class from
        // loading for the host events below.
        private static readonly Dictionary<string, Delegate> ViewHandlers = new Dictionary<string, Delegate>();

        public static event RoutedEventHandler ActivatePhoneAndCardByCode
        {
            add { AddViewHandler(nameof(ActivatePhoneAndCardByCode), value); }
            remove { RemoveViewHandler(nameof(ActivatePhoneAndCardByCode), value); }
        }

        public static event RoutedEventHandler RegisterPhoneAndCardPair
        {
            add { AddViewHandler(nameof(RegisterPhoneAndCardPair), value); }
            remove { RemoveViewHandler(nameof(RegisterPhoneAndCardPair), value); }
        }

        public static event RoutedEventHandler JalneLioCardViewOk
        {
            add { AddViewHandler(nameof(JalneLioCardViewOk), value); }
            remove { RemoveViewHandler(nameof(JalneLioCardViewOk), value); }
        }

        public static event RoutedEventHandler ReplenishJalneLioCard
        {
            add { AddViewHandler(nameof(ReplenishJalneLioCard), value); }
            remove { RemoveViewHandler(nameof(ReplenishJalneLioCard), value); }
        }

        public static event RoutedEventHandler WalletItemChoose
        {
            add { AddViewHandler(nameof(WalletItemChoose), value); }
            remove { RemoveViewHandler(nameof(WalletItemChoose), value); }
        }

        public static event RoutedEventHandler JalneLioWizardForward
        {
            add { AddViewHandler(nameof(JalneLioWizardForward), value); }
            remove { RemoveViewHandler(nameof(JalneLioWizardForward), value); }
        }

        public static event RoutedEventHandler JalneLioWizardBack
        {
            add { AddViewHandler(nameof(JalneLioWizardBack), value); }
            remove { RemoveViewHandler(nameof(JalneLioWizardBack), value); }
        }

        public static event RoutedEventHandler JalneLioWizardCancel
        {
            add { AddViewHandler(nameof(JalneLioWizardCancel), value); }
            remove { RemoveViewHandler(nameof(JalneLioWizardCancel), value); }
        }

        public static event RoutedEventHandler JalneLioWizardSetExactSum
        {
            add { AddViewHandler(nameof(JalneLioWizardSetExactSum), value); }
            remove { RemoveViewHandler(nameof(JalneLioWizardSetExactSum), value); }
        }

        /// <summary>A barcode was scanned; a handler that takes it sets Result to true.</summary>
        public static event EventHandler<EventArgsWithResult<IBarcode, bool>> BarcodeReceived;

        /// <summary>An order was closed; the value is the lock the order is held under.</summary>
        public static event EventHandler<ModelEventArgs<IBaseOrderBuilder, ILockedObjectsToken>> OrderClosed;

        /// <summary>The host collects marketing campaigns and the total discount of an order.</summary>
        public static event EventHandler<ModelEventArgs<DiscountMarketingCampaignsCollection>> CollectJalneLioDiscountMarketingCampaigns;

        /// <summary>The cashier pressed back; the host navigates to the previous screen.</summary>
        public static event EventHandler GoBack;

        /// <summary>A product was picked; the host adds it to the current order.</summary>
        public static event EventHandler<EventArgs<IProductModel>> ProductSelected;

        /// <summary>The payment page has to show the order's sums again.</summary>
        public static event EventHandler PaymentPageUpdateSumsOnView;

        public static void OnJalneLioWizardForward(object sender)
        {
            RaiseViewEvent(nameof(JalneLioWizardForward), sender, new RoutedEventArgs());
        }

        public static void OnGoBack(object sender)
        {
            Console.WriteLine("[navigation] back");
            GoBack?.Invoke(sender, EventArgs.Empty);
        }

        public static void OnProductSelected(object sender, IProductModel product)
        {
            Console.WriteLine("[order edit] product selected: {0}", product.Name);
            ProductSelected?.Invoke(sender, new EventArgs<IProductModel>(product));
        }

        public static void OnPaymentPageUpdateSumsOnView(object sender)
        {
            Console.WriteLine("[payment page] sums updated");
            PaymentPageUpdateSumsOnView?.Invoke(sender, EventArgs.Empty);
        }

        /// <summary>Returns whether a handler took the barcode.</summary>
        public static bool OnBarcodeReceived(object sender, IBarcode barcode)
        {
            var args = new EventArgsWithResult<IBarcode, bool>(barcode);
            BarcodeReceived?.Invoke(sender, args);
            return args.Result;
        }

        public static void OnOrderClosed(object sender, IBaseOrderBuilder order, ILockedObjectsToken token)
        {
            OrderClosed?.Invoke(sender, new ModelEventArgs<IBaseOrderBuilder, ILockedObjectsToken>(order, token));
        }

        public static void OnCollectJalneLioDiscountMarketingCampaigns(
            object sender, DiscountMarketingCampaignsCollection collection)
        {
            CollectJalneLioDiscountMarketingCampaigns?.Invoke(
                sender, new ModelEventArgs<DiscountMarketingCampaignsCollection>(collection));
        }

        internal static void OnActivatePhoneAndCardByCode(object sender, RoutedEventArgs e)
        {
            RaiseViewEvent(nameof(ActivatePhoneAndCardByCode), sender, e);
        }

        internal static void OnRegisterPhoneAndCardPair(object sender, RoutedEventArgs e)
        {
            RaiseViewEvent(nameof(RegisterPhoneAndCardPair), sender, e);
        }

        internal static void OnJalneLioCardViewOk(object sender, RoutedEventArgs e)
        {
            RaiseViewEvent(nameof(JalneLioCardViewOk), sender, e);
        }

        internal static void OnReplenishJalneLioCard(object sender, RoutedEventArgs e)
        {
            RaiseViewEvent(nameof(ReplenishJalneLioCard), sender, e);
        }

        internal static void OnWalletItemChoose(object sender, RoutedEventArgs e)
        {
            RaiseViewEvent(nameof(WalletItemChoose), sender, e);
        }

        internal static void OnJalneLioWizardForward(object sender, RoutedEventArgs e)
        {
            RaiseViewEvent(nameof(JalneLioWizardForward), sender, e);
        }

        internal static void OnJalneLioWizardBack(object sender, RoutedEventArgs e)
        {
            RaiseViewEvent(nameof(JalneLioWizardBack), sender, e);
        }

        internal static void OnJalneLioWizardCancel(object sender, RoutedEventArgs e)
        {
            RaiseViewEvent(nameof(JalneLioWizardCancel), sender, e);
        }

        internal static void OnJalneLioWizardSetExactSum(object sender, RoutedEventArgs e)
        {
            RaiseViewEvent(nameof(JalneLioWizardSetExactSum), sender, e);
        }
    
        private static void AddViewHandler(string name, Delegate handler)
        {
            lock (ViewHandlers)
            {
                Delegate current;
                ViewHandlers.TryGetValue(name, out current);
                ViewHandlers[name] = Delegate.Combine(current, handler);
            }
        }

        private static void RemoveViewHandler(string name, Delegate handler)
        {
            lock (ViewHandlers)
            {
                Delegate current;
                if (ViewHandlers.TryGetValue(name, out current))
                {
                    ViewHandlers[name] = Delegate.Remove(current, handler);
                }
            }
        }

        private static void RaiseViewEvent(string name, object sender, RoutedEventArgs e)
        {
            Delegate handler;
            lock (ViewHandlers)
            {
                ViewHandlers.TryGetValue(name, out handler);
            }

            ((RoutedEventHandler)handler)?.Invoke(sender, e);
        }
    }
}
