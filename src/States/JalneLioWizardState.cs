/*
 * Popup state that shows the JalneLio wizard for a payment item on a delivery order, but only when
 * forced or when a headless run of the wizard finds a changed outcome. The constructor computes
 * the payment sum, whether the item is new to the order, and the run decision; BeforeEnter uses
 * that decision to skip the popup. Enter suspends the logout timer and builds an interactive
 * model, controller and view controller, registering them for disposal. The selected payment type
 * stays in the parser context until ConvertResult clears it.
 */
using System;
using System.Linq;
using Brarovo.CashServer.PaymentSystem.jalneLio.Controllers;
using Brarovo.CashServer.PaymentSystem.jalneLio.Models;
using Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface;
using Brarovo.CashServer.PaymentSystem.jalneLio.View;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Discounts;
using Brarovo.CashServer.Services.EntityBuilders.Deliveries;
using Brarovo.CashServer.Services.Extensions;
using Brarovo.Front.Common.Ui;
using Brarovo.Front.Controllers.Core.Interfaces;
using Brarovo.Front.Main.MVC.States;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.States
{
    internal sealed class JalneLioWizardState : PopupState<JalneLioWizardResult>
    {
        private readonly JalneLioPaymentItem jalneLioPaymentItem;
        private readonly NonCashPaymentType jalneLioPaymentType;
        private readonly IDeliveryOrderBuilder order;
        private readonly ICustomer customer;
        private readonly bool interactive;
        private readonly JalneLioCard card;
        private readonly bool needToRunWizard;
        private readonly bool isNewPayment;
        private readonly decimal paymentSum;

        public JalneLioWizardState(JalneLioPaymentItem jalneLioPaymentItem, IDeliveryOrderBuilder order, ICustomer customer, bool force, bool interactive, JalneLioCard card)
        {
            if (jalneLioPaymentItem == null) throw new ArgumentNullException("jalneLioPaymentItem");
            if (order == null) throw new ArgumentNullException("order");

            this.jalneLioPaymentItem = jalneLioPaymentItem;
            this.order = order;
            this.customer = customer;
            this.interactive = interactive;
            this.card = card;

            // The cast throws if the item's base type is not a NonCashPaymentType.
            jalneLioPaymentType = (NonCashPaymentType)jalneLioPaymentItem.BaseType;
            isNewPayment = !order.GetPaymentItems().Contains(jalneLioPaymentItem);
            // Sum after discounts, floored at zero: an item sum of 100 with a total discount of
            // 120 gives 0.
            paymentSum = Math.Max(jalneLioPaymentItem.Sum - jalneLioPaymentItem.TotalDiscountSum, 0);

            // With force true the headless check is skipped; otherwise the wizard logic runs here,
            // during construction.
            needToRunWizard = force || CheckNeedToRunWizard();
        }

        public override bool BeforeEnter()
        {
            return base.BeforeEnter() && needToRunWizard;
        }

        public override Brarovo.Front.Common.Ui.MvcFramework.View Enter(IPopup popup)
        {
            JalneLioParserContext.SelectedJalneLioPaymentType = jalneLioPaymentType;

            // The suspension is held as one of this state's disposables.
            AddDisposable(MainControllerInstance.Instance.SuspendLogoutTimer());
            var model = AddDisposable(new JalneLioWizardModel(order, customer, jalneLioPaymentType, isNewPayment, paymentSum, card, jalneLioPaymentItem.JalneLioCardIdentity, interactive: true));
            var controller = AddDisposable(new JalneLioWizardController(model, InputEvents));

            controller.Init();

            var viewController = AddDisposable(new JalneLioWizardViewController(popup, model, controller));
            var view = ViewState.GetView<JalneLioWizardView>(model);

            viewController.Enter();

            return view;
        }

        protected override JalneLioWizardResult ConvertResult(object result)
        {
            JalneLioParserContext.SelectedJalneLioPaymentType = null;
            return (JalneLioWizardResult)result;
        }

        /// <summary>
        /// Runs the wizard headless with interactive false and compares its outcome with the
        /// previous result to decide whether staff must see it.
        /// </summary>
        private bool CheckNeedToRunWizard()
        {
            var paymentItems = order.GetPaymentItems().ToList();
            // && binds tighter than ||, so the wizard is skipped in two cases: the order has no
            // payments yet and the customer has a linked counteragent, or any existing payment
            // type is not combinable.
            if (paymentItems.Count == 0 && customer?.LinkedCounteragent != null || paymentItems.Any(pi => !pi.Type.Combinable))
            {
                return false;
            }
            using (var model = new JalneLioWizardModel(order, customer, jalneLioPaymentType, isNewPayment, paymentSum, card, jalneLioPaymentItem.JalneLioCardIdentity, interactive: false))
            using (var controller = new JalneLioWizardController(model, InputEvents))
            {
                var success = controller.Init();
                // A false Init means there are no active steps; the user is told only in
                // interactive mode.
                if (!success)
                {
                    Log.Info("No active steps for braratro.net wizard.");
                    if (interactive)
                    {
                        ViewState.MessageBox.ShowInfo(string.Format(Front.Localization.Resources.BrdLocalResources.JalneLioWizardClosedBecauseNoCampaignsAreActiveFormat, jalneLioPaymentType.Name));
                    }
                    return false;
                }
                controller.Enter();
                // The loop steps forward until the model completes; a failed Forward cancels the
                // controller and leaves success false, which ends the loop.
                while (!model.Completed & success)
                {
                    success = controller.Forward();
                    if (success) continue;

                    controller.Cancel();
                }

                IJalneLioWizardResult prevResult;
                // With no cached result for this order, the model is compared with the item
                // itself; a new payment or a fixed discount always needs the wizard.
                if (!JalneLioPluginContext.LatestWizardResultForDeliveriesCache.TryGetValue(order.Id, out prevResult))
                {
                    if (isNewPayment)
                    {
                        return true;
                    }

                    if (jalneLioPaymentItem.Discount.HasValue)
                    {
                        return true;
                    }

                    // Both null means nothing changed; exactly one null means a change.
                    if (model.DiscountSums == null && jalneLioPaymentItem.DiscountSums == null)
                    {
                        return false;
                    }

                    if (model.DiscountSums == null || jalneLioPaymentItem.DiscountSums == null)
                    {
                        return true;
                    }

                    // A change if the counts differ or any model key is missing from the item or
                    // has a different sum or amount; for example, model {A: 10/1} against item {A:
                    // 10/2} returns true.
                    return model.DiscountSums.Count != jalneLioPaymentItem.DiscountSums.Count
                        || model.DiscountSums.Any(x =>
                        {
                            DiscountSumAndAmount itemSum;
                            return !jalneLioPaymentItem.DiscountSums.TryGetValue(x.Key, out itemSum)
                                || x.Value.DiscountSum != itemSum.DiscountSum
                                || x.Value.DiscountAmount != itemSum.DiscountAmount;
                        });
                }

                // With a cached result, the wizard is shown for a different total discount, for
                // more free products, or for any product not in the previous list.
                if (model.TotalDiscount != prevResult.TotalDiscount)
                {
                    return true;
                }

                if (model.FreeProducts.Count > prevResult.FreeProducts.Count)
                {
                    return true;
                }

                // Except is set-based and looks only for new products: previous {X, Y} and now {X}
                // gives an empty set, so removing a product alone does not show the wizard.
                if (model.FreeProducts.Select(p => p.Product).Except(prevResult.FreeProducts).Any())
                {
                    return true;
                }
            }
            return false;
        }
    }
}
