/*
 * Handles a loyalty card presented against an order: it applies the card's discount, tries a
 * keyword activation on the JalneLio service, and then builds JalneLio payment items sized from
 * the card's balance and limits. ProcessCard is the entry point. It calls TryToApplyDiscount,
 * which may refresh the card through UpdateOrder, then ActivateKeyword and
 * ProcessKeywordActivation, and finally ProcessJalneLioPayment, which hands at most one item to
 * the caller's callback through ProcessPaymentIfNeed. The static IsInCardProcessing flag is shared
 * by all callers and blocks re-entry while ProcessCard runs. The TryGetJalneLioCard overloads
 * fetch card data behind a progress bar and turn service failures into UI error messages.
 */
using jalneLio.Pos.Contracts.Data;
using jalneLio.Service.Contracts.Front.Data;
using jalneLio.Service.Contracts.Front.Data.Discounts;
using jalneLio.Service.Contracts.Front.Data.Orders;
using jalneLio.Service.Contracts.Front.Data.PromoActions;
using jalneLio.Service.Contracts.Front.Data.Users;
using log4net;
using Brarovo.CashServer.Data.Entities.CashServerEntities.Discounts;
using Brarovo.CashServer.PaymentSystem.jalneLio.Discounts;
using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
using Brarovo.CashServer.PaymentSystem.jalneLio.Payment;
using Brarovo.CashServer.PaymentSystem.jalneLio.Evtazo;
using Brarovo.CashServer.PaymentSystem.Plastek;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Discounts;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.EntityBuilders.Deliveries;
using Brarovo.CashServer.Services.EntityBuilders.Orders;
using Brarovo.CashServer.Services.Extensions;
using Brarovo.Common;
using Brarovo.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Currency;
using Brarovo.Front.Common.Ui;
using Brarovo.Front.Common.Ui.MvcFramework;
using Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.Products;
using Brarovo.Front.Controllers.Core;
using Brarovo.Front.Controllers.Extensions;
using Brarovo.Front.Localization.Resources;
using Brarovo.Front.PrintTemplates.MacroProcessing.MacroData.Payment;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    /// <summary>
    /// Static class with no instance state; IsInCardProcessing is its only mutable static, so every
    /// caller in the process shares that one flag.
    /// </summary>
    internal static class JalneLioOperations
    {
        /// <summary>
        /// Logger wrapper bound to this type; the Log property below reads its ILog on each access.
        /// </summary>
        private static readonly LogWrapper LogWrapper = new LogWrapper(typeof(JalneLioOperations));

        private static ILog Log => LogWrapper.Log;

        /// <summary>
        /// True only while ProcessCard is running. The public getter lets other code see this, but
        /// only this class can change it.
        /// </summary>
        public static bool IsInCardProcessing { get; private set; }

        // ReSharper disable once CognitiveComplexity
        public static bool ProcessCard(IBaseOrderBuilder orderBuilder, JalneLioCard card, Action<JalneLioPaymentItem> newPaymentWithSumAddAction, INonCashPaymentType jalneLioPaymentType)
        {
            // Returns false when no payment type is given. Returns true when the keyword path
            // asked for a free product. Otherwise returns whatever ProcessJalneLioPayment reports
            // about handing a payment to newPaymentWithSumAddAction.
            if (orderBuilder == null)
                throw new ArgumentNullException("orderBuilder");
            if (card == null)
                throw new ArgumentNullException("card");
            if (newPaymentWithSumAddAction == null)
                throw new ArgumentNullException("newPaymentWithSumAddAction");
            // A nested call throws here before the try block, so the rejected call never runs the
            // finally and cannot clear the flag held by the outer call.
            if (IsInCardProcessing)
                throw new InvalidOperationException("ProccesCard is not reenterable");

            try
            {
                // The flag is set inside the try block so that every later exit, whether an
                // exception or one of the early returns, resets it in the finally.
                IsInCardProcessing = true;

                // Unlike the arguments above, a missing payment type is logged and answered with
                // false rather than thrown. Because this happens after the flag is set, the flag
                // is still cleared.
                if (jalneLioPaymentType == null)
                {
                    Log.Error($"Order: {orderBuilder.Id}, Solvonor PaymentType not found");
                    return false;
                }

                // The point-of-sale id goes both to TryToApplyDiscount, which uses it when it
                // refreshes the card, and to the keyword activation.
                var pos = JalneLioPluginContext.PointOfSaleService.GetPointOfSale(orderBuilder.Id);

                // Если на основе полученной карты можно сформировать скидку, предложим применить её
                card = TryToApplyDiscount(orderBuilder, card, discountItem => ServiceFactory.Instance.UserInteraction.ShowOk(GetDiscountItemDescription(discountItem), Front.Localization.Resources.CommonUILocalResources.Information), pos);

                // card may already be the refreshed card from TryToApplyDiscount. A null result
                // means the service returned nothing.
                var activationResult = ActivateKeyword(orderBuilder, card.Identity, jalneLioPaymentType, pos);

                JalneLioPaymentItem freeProductsPayment = null;
                // A null result or CardNotFound skips keyword handling and falls through to the
                // payment path with the current card. In every other case the card is rebuilt from
                // the activation's CardInfo, so balance and limits come from that response.
                if (activationResult != null && activationResult.Status != KeywordActivationStatus.CardNotFound)
                {
                    // ReSharper disable once PossibleNullReferenceException
                    card = JalneLioServiceFacade.ConvertToJalneLioCard(activationResult.CardInfo);
                    // N.B. для кого-потом: Из всех сценариев, которые возможны выбор есть только когда у гостя есть бонусы, он существует, аккаунт активен. В остальных нас нет
                    if (ProcessKeywordActivation(activationResult, orderBuilder, card, jalneLioPaymentType, out freeProductsPayment))
                    {
                        // Если активация карты прошла с добавлением бесплатного блюда
                        if (orderBuilder.BonusItems.GetJalneLioBonus() != null)
                        {
                            // Откроем окно выбора блюда
                            UiDispatcher.ExecuteAsync(() =>
                            {
                                // Runs later on the UI dispatcher, after ProcessCard has already
                                // returned true and cleared IsInCardProcessing. Delivery orders
                                // open the delivery editor with their customer; all other orders
                                // open the order editor by id.
                                var deliveryOrderBuilder = orderBuilder as IDeliveryOrderBuilder;
                                if (deliveryOrderBuilder != null)
                                    JalneLioViewManager.NavigateToDeliveryEdit(deliveryOrderBuilder.ToBaseOrder(), deliveryOrderBuilder.Delivery.GetCustomer());
                                else
                                    JalneLioViewManager.NavigateToOrderEdit(orderBuilder.Id);

                                // The choice is limited to the activation's PromoDishesCodes;
                                // activationResult is captured by this closure.
                                var chosenProduct = JalneLioViewManager.ShowFreeProductChoosePopup(orderBuilder, activationResult.PromoDishesCodes);

                                // A cancelled popup returns null and adds nothing. A chosen
                                // product is passed on through OnProductSelected with a null
                                // sender.
                                if (chosenProduct != null)
                                    Events.OnProductSelected(null, chosenProduct);
                            });
                        }

                        // Как только пользователь выбрал продукт (это не гарантируется), пропускаем обработку платежа, т.к. это происходит при обновлении заказа
                        // Обработка недостающих платежей идет при пересчете доступной суммы (для оплаты) точно так же как и платеж первый раз,
                        // т.е. jalneLio в купоне не обрабатывается
                        return true;
                    }
                }

                // Stays null when the card has no DiscountSums; it is later passed to
                // ProcessJalneLioPayment as its free-products payment.
                JalneLioPaymentItem discountItem = null;
                if (card.DiscountSums != null)
                {
                    // Without a payment code, the keyword's free-products payment plays the role
                    // of the discount item. Otherwise the existing JalneLio item that has no code
                    // is reused. SingleOrDefault throws if there is more than one such item.
                    discountItem = jalneLioPaymentType.JalneLioPaymentCode.IsNullOrEmpty()
                                       ? freeProductsPayment
                                       : orderBuilder.GetPaymentItems().OfType<JalneLioPaymentItem>().SingleOrDefault(x => !x.HasPaymentCode);
                    // When no item is found, a new one is built on the default JalneLio type
                    // rather than on the passed type. It is registered through PaymentActions, not
                    // through the caller's callback.
                    if (discountItem == null && card.DiscountSums != null)
                    {
                        var defaultJalneLioPaymentType = JalneLioCommon.GetDefaultJalneLioPaymentType();
                        // With no default type, discountItem stays null and ProcessJalneLioPayment
                        // receives null for it.
                        if (defaultJalneLioPaymentType != null)
                        {
                            // Sum and MinSum equal the total discount, and MaxSum adds the bonus
                            // limit on top. For example, TotalDiscountSum 150 and MaxPaymentSum
                            // 300 give Sum 150, MinSum 150 and MaxSum 450. A null MaxPaymentSum
                            // makes MaxSum null through lifted addition.
                            var freeProductSum = card.TotalDiscountSum;
                            Log.Debug($"Order: {orderBuilder.Id}, creating payment item for freeProductSum = {freeProductSum} (MaxPaymentSum = {card.MaxPaymentSum})");
                            discountItem = new JalneLioPaymentItem(
                                Guid.NewGuid(),
                                defaultJalneLioPaymentType,
                                freeProductSum,
                                card.Identity,
                                null,
                                card.DiscountSums,
                                externalCardInformation: null)
                                {
                                    MinSum = freeProductSum,
                                    MaxSum = card.MaxPaymentSum + freeProductSum
                                };
                            JalneLioPluginContext.PaymentActions.AddNewPaymentItem(discountItem);
                        }
                    }
                }

                Log.DebugFormat($"Order: {orderBuilder.Id}, Adding payment items to PaymentActions");
                // Items whose type is the same object as the swiped payment type go to the
                // caller's callback; all others are added to PaymentActions directly.
                foreach (var item in BraratroPaymentHelper.GetJalneLioPaymentItems(card))
                {
                    if (item.Type == jalneLioPaymentType)
                        newPaymentWithSumAddAction(item);
                    else
                        JalneLioPluginContext.PaymentActions.AddNewPaymentItem(item);
                }

                // The keyword path's payment goes in as jalneLioProductsPayment and discountItem
                // goes in as freeProductsPayment. When the type has no payment code, these two are
                // the same object.
                return ProcessJalneLioPayment(orderBuilder, card, newPaymentWithSumAddAction, jalneLioPaymentType, freeProductsPayment, discountItem);
            }
            finally
            {
                // Runs on every exit, including exceptions, so the next card can be processed.
                IsInCardProcessing = false;
            }
        }

        // ReSharper disable once CognitiveComplexity
        private static bool ProcessJalneLioPayment(IBaseOrder order, JalneLioCard card, Action<JalneLioPaymentItem> newPaymentWithSumAddAction, INonCashPaymentType jalneLioPaymentType, JalneLioPaymentItem jalneLioProductsPayment, IPaymentItem freeProductsPayment)
        {
            // Sizes the bonus payment from the balance and the order. Each exit passes at most one
            // item to the callback through ProcessPaymentIfNeed. The result is true when an item
            // was passed, except for the default-type bonus item below, which returns false even
            // though it was passed.
            if (order == null)
                throw new ArgumentNullException("order");
            if (card == null)
                throw new ArgumentNullException("card");
            if (newPaymentWithSumAddAction == null)
                throw new ArgumentNullException("newPaymentWithSumAddAction");
            if (jalneLioPaymentType == null)
                throw new ArgumentNullException("jalneLioPaymentType");

            // With a payment code set, a zero balance and a products payment present, the method
            // returns false without passing that payment. Otherwise it passes the products
            // payment, if there is one.
            if (card.IsPaymentDisabled)
            {
                JalneLioViewManager.ShowPaymentIsDisabledPopup();
                if (!jalneLioPaymentType.JalneLioPaymentCode.IsNullOrEmpty() && card.Balance == 0 && jalneLioProductsPayment != null)
                    return false;
                return ProcessPaymentIfNeed(jalneLioProductsPayment, newPaymentWithSumAddAction);
            }

            // A products payment that is not the discount item is reset to 0 before sizing. For
            // example, with a code set, the keyword item that was created at the full result sum
            // drops to 0 here.
            if (jalneLioProductsPayment != null && jalneLioProductsPayment != freeProductsPayment)
                jalneLioProductsPayment.Sum = 0;

            // Если визит не рекомендуемый, необходимо отобразить диалог, сообщающий о наличии бонусов без фотографии
            // ReSharper disable once InvertIf
            if (card.Balance > 0 && !card.AllowPaymentWithoutPhoto && !card.UserData.HasPhoto)
            {
                Log.DebugFormat($"Order: {order.Id}, Payment not allowed - no photo. AllowPaymentWithoutPhoto: {card.AllowPaymentWithoutPhoto}, balance: {card.Balance}");
                JalneLioViewManager.ShowUserInfoPopup(card, JalneLioLocalResources.PaymentNotAllowedNoPhoto);
                return ProcessPaymentIfNeed(jalneLioProductsPayment, newPaymentWithSumAddAction);
            }
            // Maps product name to the summed discount over all campaign operations; for example,
            // operations of 30 and 20 for one name give 50. The map is null when there are no
            // campaigns, and GetFreeProductSumForProduct consumes it as it goes.
            var discounts = card.DiscountMarketingCampaigns == null
                                ? null
                                : card.DiscountMarketingCampaigns.SelectMany(x => x.Operations).GroupBy(x => x.Name).ToDictionary(x => x.Key, x => x.Sum(z => z.Discount));
            // Each product's free-product discount is taken off its line sum first, so bonuses are
            // only counted against the part the guest actually pays. Items with no
            // CanBePayedWithJalneLio value count as payable.
            var sumOfItems = order.GetJalneLioOrderItems(jalneLioPaymentType)
                .Where(i => i.CanBePayedWithJalneLio.GetValueOrDefault(true))
                .Sum(i => i.SumAfterDiscount - GetFreeProductSumForProduct(i.ProductName, i.SumAfterDiscount, discounts));
            // Total of the order as computed by the Orders service; it is the starting point for
            // the amount still left to pay.
            var resultSum = ServiceFactory.Instance.Orders.GetResultSum(order);
            // Only processed, charged or in-use non-cash payments reduce what is left. JalneLio
            // items without a payment code are not counted, because they are the discount or bonus
            // items this method is about to resize.
            var remainedToPayWithJalneLio = resultSum - order.GetPrepaySum()
                                               - order.GetPaymentItems().Where(
                                                   pi =>
                                                   {
                                                       // Payment items in any other status do not reduce
                                                       // the remaining sum.
                                                       if (pi.Status.In(PaymentItemStatus.Processed, PaymentItemStatus.Charged, PaymentItemStatus.Using))
                                                       {
                                                           // Cash never counts. For example, a result of 1000,
                                                           // a prepay of 100, a processed card payment of 200
                                                           // and cash of 300 leave 700.
                                                           return !(pi.Type is ICashPaymentType) && (!(pi is JalneLioPaymentItem) || ((JalneLioPaymentItem)pi).HasPaymentCode);
                                                       }
                                                       return false;
                                                   }).Sum(pi => pi.Sum);

            // MaxPaymentPercent is used as a fraction. For example, items of 800 at 0.5 allow 400,
            // which a balance of 300 caps to 300.
            var availableForPaymentOnJalneLio = Math.Min(sumOfItems * card.MaxPaymentPercent, card.Balance);
            // RequiredChequeSum is kept out of the bonus share, and the result is floored at 0.
            // For example, 700 remaining with 50 required gives min(650, 300) = 300 before
            // normalising.
            var canBePayedWithJalneLio = Math.Max(Math.Min(remainedToPayWithJalneLio - card.RequiredChequeSum, availableForPaymentOnJalneLio), 0).NormalizeSumForJalneLio();
            Log.Debug($"Order: {order.Id}, SumOfItems: {sumOfItems}, orderResultSum: {resultSum}, " +
                   $"remainedToPayWithJalneLio: {remainedToPayWithJalneLio}, availableForPaymentOnJalneLio: {availableForPaymentOnJalneLio}, " +
                   $"canBePayedWithJalneLio: {canBePayedWithJalneLio}");

            // A set MaxPaymentSum caps the sum again; for example, 300 with a limit of 200 becomes
            // 200.
            if (card.MaxPaymentSum != null)
            {
                canBePayedWithJalneLio = Math.Min(canBePayedWithJalneLio, card.MaxPaymentSum.Value);
                Log.Debug($"Order: {order.Id}, Coerced canBePayedWithJalneLio: {canBePayedWithJalneLio}");
            }

            Log.DebugFormat($"Order: {order.Id}, Card slided. MaxPaymentPercent: {card.MaxPaymentPercent}, Balance: {card.Balance}, canBePayedWithJalneLio: {canBePayedWithJalneLio}");

            // Formatted balance used in every popup below.
            var balance = CurrencyHelper.MoneyToString(card.Balance);

            // With a code set and a zero balance, the method stops here unless the discount item
            // exists with a nonzero sum. The condition amounts to a null item or an item whose Sum
            // is 0.
            if (card.Balance == 0 && !string.IsNullOrEmpty(jalneLioPaymentType.JalneLioPaymentCode))
            {
                if (freeProductsPayment != null && freeProductsPayment.Sum == 0 || freeProductsPayment == null)
                {
                    if (!card.HidePayBonusesConfirmationDialog)
                        JalneLioViewManager.ShowUserInfoPopup(card, string.Format(JalneLioLocalResources.UserBalanceZero, balance));
                    return ProcessPaymentIfNeed(jalneLioProductsPayment, newPaymentWithSumAddAction);
                }
            }

            // A zero balance with a nonzero discount item can also arrive here, and with nothing
            // payable it returns the same way. The popup only appears when there is a balance to
            // report.
            if (canBePayedWithJalneLio == 0)
            {
                if (card.Balance > 0 && !card.HidePayBonusesConfirmationDialog)
                    JalneLioViewManager.ShowUserInfoPopup(card, string.Format(JalneLioLocalResources.UnableToPayOrderWithJalneLio, balance));
                return ProcessPaymentIfNeed(jalneLioProductsPayment, newPaymentWithSumAddAction);
            }

            // Если баланс карт меньше минимального баланса, при котором гость может платить рекомендуемым (например X рублей для карты Y). На фронте должен происходить запрет продолжения заказа.
            if (card.MinBalanceForPayment > card.Balance)
            {
                // The message arguments are the balance, the shortfall and the minimum; for
                // example, a minimum of 500 and a balance of 300 show a shortfall of 200.
                JalneLioViewManager.ShowUserInfoPopup(card, string.Format(JalneLioLocalResources.UnableToPayBalanceIsLessThanMinLevel, balance, MoneyUtils.MoneyToString(card.MinBalanceForPayment - card.Balance), MoneyUtils.MoneyToString(card.MinBalanceForPayment)));
                return ProcessPaymentIfNeed(jalneLioProductsPayment, newPaymentWithSumAddAction);
            }

            // Offers the computed payable sum next to the balance; the cashier's answer decides
            // whether the bonus item is built.
            var proposalMessage = string.Format(JalneLioLocalResources.JalneLioCardPaymentRequest, balance, CurrencyHelper.MoneyToString(canBePayedWithJalneLio));
            // ReSharper disable once InvertIf
            if (card.HidePayBonusesConfirmationDialog || JalneLioViewManager.ShowUserInfoConfirmationPopup(card, proposalMessage))
            {
                // Taken from the discount item when there is one, otherwise from the card's total
                // discount.
                var freeProductSum = freeProductsPayment != null ? freeProductsPayment.Sum : card.TotalDiscountSum;
                // SingleOrDefault throws if the order holds more than one JalneLio item without a
                // payment code.
                var item = order.GetPaymentItems().OfType<JalneLioPaymentItem>().SingleOrDefault(x => !x.HasPaymentCode);
                // The comment comes first from that existing item, then from the discount item;
                // when both are empty it is null.
                var comment = !string.IsNullOrEmpty(item?.Comment)
                                    ? item.Comment
                                    : !string.IsNullOrEmpty(freeProductsPayment?.Comment)
                                          ? freeProductsPayment.Comment
                                          : null;
                // The two are different objects when a code is set and at least one of them
                // exists. In that case the new item carries only the bonus part: a discount item
                // of 150 with no products payment gives 0 here.
                if (freeProductsPayment != jalneLioProductsPayment)
                {
                    freeProductSum = 0;
                    Log.Debug($"Order: {order.Id}, freeProductsSum: {freeProductsPayment}");
                }

                INonCashPaymentType bonusPaymentType;
                // With a payment code set, the bonus part is paid with the default type; without
                // that type there is nothing to pay it with.
                if (!jalneLioPaymentType.JalneLioPaymentCode.IsNullOrEmpty())
                {
                    // With a code set and no default type, no bonus item can be built, so the
                    // method returns false.
                    bonusPaymentType = JalneLioCommon.GetDefaultJalneLioPaymentType();
                    if (bonusPaymentType == null)
                    {
                        Log.Debug($"Order: {order.Id}, bonus payment type was not found.");
                        return false;
                    }
                }
                else
                    bonusPaymentType = jalneLioPaymentType;

                // Создание платежа для бонусного типа осуществляется только если сумма скидки > 0 или Solvonor тип оплаты == Бонусный тип
                if (freeProductSum > 0 || bonusPaymentType == jalneLioPaymentType)
                {
                    // For example, a payable sum of 200, a free-product sum of 150 and a
                    // MaxPaymentSum of 300 give Sum 350, MinSum 150 and MaxSum 450.
                    Log.Debug($"Order: {order.Id}, Creating payment item. Type: {bonusPaymentType}, Sum: {canBePayedWithJalneLio + freeProductSum}, Min: {freeProductSum}, Max: {card.MaxPaymentSum + freeProductSum}");
                    var paymentItem = new JalneLioPaymentItem(
                        Guid.NewGuid(),
                        bonusPaymentType,
                        canBePayedWithJalneLio + freeProductSum,
                        card.Identity,
                        null,
                        card.DiscountSums,
                        externalCardInformation: null)
                        {
                            Comment = comment,
                            MinSum = freeProductSum,
                            MaxSum = card.MaxPaymentSum + freeProductSum
                        };
                    // The item has always been passed at this point, so the result is true only
                    // when it is built on the caller's own payment type.
                    return ProcessPaymentIfNeed(paymentItem, newPaymentWithSumAddAction) && bonusPaymentType == jalneLioPaymentType;
                }
            }

            // Reached when the cashier declines the offer, or when a code is set and the
            // free-product sum is 0. In both cases only the products payment, if present, is
            // passed.
            return ProcessPaymentIfNeed(jalneLioProductsPayment, newPaymentWithSumAddAction);
        }

        private static decimal GetFreeProductSumForProduct(string productName, decimal sum, Dictionary<string, decimal> discounts)
        {
            // Returns the part of a line covered by that product's remaining discount and takes it
            // out of the map, so later lines with the same name get only the rest. For example, a
            // discount of 50 against lines of 30 then 40 yields 30, then 20, and the key is
            // removed. Because of this, the order of the items matters.
            if (discounts == null)
                return 0;

            decimal discountSum;
            if (discounts.TryGetValue(productName, out discountSum))
            {
                if (sum < discountSum)
                {
                    discounts[productName] = discountSum - sum;
                    return sum;
                }
                discounts.Remove(productName);
                return discountSum;
            }
            return 0;
        }

        /// <returns>True, если в newPaymentWithSumAddAction передавался платеж</returns>
        private static bool ProcessPaymentIfNeed(JalneLioPaymentItem freeProductsPayment, Action<JalneLioPaymentItem> newPaymentWithSumAddAction)
        {
            // The parameter receives whichever item the caller wants to hand over. A null item is
            // not an error and simply yields false.
            if (newPaymentWithSumAddAction == null)
                throw new ArgumentNullException("newPaymentWithSumAddAction");
            if (freeProductsPayment == null)
                return false;
            newPaymentWithSumAddAction(freeProductsPayment);
            return true;
        }

        private static KeywordActivationResult ActivateKeyword(IBaseOrder order, JalneLioCardIdentity identity, INonCashPaymentType jalneLioPaymentType, Guid? pos)
        {
            // Wraps CallActivateKeyword and adds logging: a null result is logged at debug level,
            // and a real status at info level.
            if (order == null)
                throw new ArgumentNullException("order");
            if (identity == null)
                throw new ArgumentNullException("identity");

            var activationResult = CallActivateKeyword(order, identity, jalneLioPaymentType, pos);

            if (activationResult == null)
            {
                Log.Debug($"Order: {order.Id}, KeywordActivationResult is null");
                return null;
            }

            Log.Info($"Order: {order.Id}, KeywordActivationResult: {activationResult.Status}");

            return activationResult;
        }

        // ReSharper disable once CognitiveComplexity
        private static bool ProcessKeywordActivation(KeywordActivationResult activationResult, IBaseOrder order, JalneLioCard card, INonCashPaymentType jalneLioPaymentType, out JalneLioPaymentItem newPayment)
        {
            // Only three statuses are handled; every other status returns false with newPayment
            // null. Success also returns false, but it sets newPayment, so ProcessCard continues
            // into the payment path with that item.
            if (activationResult == null)
                throw new ArgumentNullException("activationResult");
            if (order == null)
                throw new ArgumentNullException("order");
            if (card == null)
                throw new ArgumentNullException("card");
            if (jalneLioPaymentType == null)
                throw new ArgumentNullException("jalneLioPaymentType");

            // The out parameter must be assigned before any return, including the statuses the
            // switch does not handle.
            newPayment = null;

            // ReSharper disable once SwitchStatementMissingSomeCases
            switch (activationResult.Status)
            {
                case KeywordActivationStatus.Success:
                    var message = string.Format(JalneLioLocalResources.KeywordActivationSuccess, activationResult.FreeProductName);
                    var resultSum = ServiceFactory.Instance.Orders.GetResultSum(order);
                    // The free product cannot exceed the order; for example, a result of 400 and a
                    // free-product sum of 500 give 400.
                    var realSum = Math.Min(resultSum, activationResult.FreeProductSum);
                    // Without a payment code, the item is the capped free-product sum with the
                    // discount sums and a MinSum/MaxSum range. With a code, it takes the whole
                    // result sum, with no discount sums and no limits.
                    var isPayBonusOption = jalneLioPaymentType.JalneLioPaymentCode.IsNullOrEmpty();
                    var paymentSum = isPayBonusOption ? realSum : resultSum;
                    var discountSums = isPayBonusOption ? card.DiscountSums : null;
                    Log.Debug($"Order: {order.Id}, resultSum: {resultSum}, raw discountSum: {activationResult.FreeProductSum}, effective discountSum: {realSum}, paymentSum: {paymentSum}");
                    // The item's comment reads from activationResult.CardInfo, the same object
                    // ProcessCard has just converted into the card.
                    newPayment = new JalneLioPaymentItem(
                        Guid.NewGuid(),
                        jalneLioPaymentType,
                        paymentSum,
                        card.Identity,
                        null,
                        discountSums,
                        externalCardInformation: null) { Comment = activationResult.CardInfo.PrintableComment, MinSum = isPayBonusOption ? realSum : (decimal?) null, MaxSum = isPayBonusOption ? card.MaxPaymentSum + realSum : null };
                    JalneLioViewManager.ShowUserInfoPopup(card, message);
                    break;
                case KeywordActivationStatus.LowOrderSum:
                    // Shows how much is missing; for example, MinOrderSum 1000 against a result of
                    // 700 shows 300.
                    var lowOrderSumMessage = string.Format(JalneLioLocalResources.KeywordActivationLowOrderSum, CurrencyHelper.MoneyToString(activationResult.MinOrderSum - ServiceFactory.Instance.Orders.GetResultSum(order)));
                    JalneLioViewManager.ShowUserInfoPopup(card, lowOrderSumMessage);
                    break;
                case KeywordActivationStatus.HasFreeAvailableProducts:
                    // The cashier is asked only when codes exist and at least one matching free
                    // product is available. The answer becomes ProcessCard's signal to open the
                    // product choice.
                    if (activationResult.PromoDishesCodes != null && activationResult.PromoDishesCodes.Any() && JalneLioViewManager.GetFreeAvailableProducts(order, activationResult.PromoDishesCodes).Count > 0)
                    {
                        var choice = JalneLioViewManager.AskCashierToNavigateToOrderEditForAddingFreeProduct();
                        Log.Debug($"Order: {order.Id}, Cashier 'add free product' answer: {choice}");
                        return choice;
                    }
                    return false;
            }
            return false;
        }

        public static KeywordActivationResult CallActivateKeyword(IBaseOrder order, JalneLioCardIdentity jalneLioCardIdentity, INonCashPaymentType jalneLioPaymentType, Guid? pos)
        {
            // Public, and unlike the identity check, it accepts a null payment type; in that case
            // a null payment code is sent.
            if (order == null)
                throw new ArgumentNullException("order");
            if (jalneLioCardIdentity == null)
                throw new ArgumentNullException("jalneLioCardIdentity");

            var orderInfo = order.CreateJalneLioOrderInfo(jalneLioPaymentType, pos);
            // Sum is set to the result sum after discounts, overwriting whatever
            // CreateJalneLioOrderInfo put there.
            orderInfo.Sum = ServiceFactory.Instance.Orders.GetResultSum(order);
            return JalneLioServiceFacade.Instance.TryActivateKeyword(jalneLioCardIdentity, orderInfo, jalneLioPaymentType?.JalneLioPaymentCode);
        }

        public static JalneLioCard UpdateOrder(IBaseOrder order, Guid? pos)
        {
            // Sends the current order to the service and returns the card data it gets back;
            // TryToApplyDiscount uses this after the discount changes the order.
            if (order == null)
                throw new ArgumentNullException("order");

            // Uses the JalneLio type already present among the order's payments, or the default
            // type.
            var defaultJalneLioPayment = JalneLioCommon.GetPaymentTypeFromOrderOrDefault(order.GetPaymentItems());
            // The order must already hold a JalneLio payment, or a default JalneLio type must
            // exist.
            if (defaultJalneLioPayment == null)
                throw new InvalidOperationException("Can not define Solvonor payment type.");

            var orderInfo = order.CreateJalneLioOrderInfo(defaultJalneLioPayment, pos);
            return JalneLioServiceFacade.Instance.UpdateOrder(orderInfo);
        }

        public static string GetDiscountItemDescription(IAppliedDiscountItem discountItem)
        {
            // The cast assumes the applied discount came from JalneLioDiscountProcessor. Any other
            // discount type throws InvalidCastException.
            var jalneLioDiscountItem = (JalneLioDiscountItem)discountItem.Discount;
            // A positive Percent selects the discount message, while zero or a negative Percent
            // selects the increase message. Both show the type name, the rounded percent and the
            // formatted discount sum.
            return string.Format(jalneLioDiscountItem.Percent > 0
                                     ? JalneLioLocalResources.DiscountAddedMessageFormat
                                     : JalneLioLocalResources.IncreaseAddedMessageFormat,
                                 jalneLioDiscountItem.Type.PrintableName, jalneLioDiscountItem.Percent.Round(), CurrencyHelper.MoneyToString(discountItem.GetDiscountSum(), true));
        }

        // ReSharper disable once CognitiveComplexity
        public static JalneLioCard TryToApplyDiscount(IBaseOrderBuilder orderBuilder, JalneLioCard card, Action<IAppliedDiscountItem> discountDisplayAction, Guid? pointOfSaleId)
        {
            // Applies the card's discount to the order, shows the result, refreshes the card if
            // the order changed, and makes sure the order carries the JalneLio bonus. It returns
            // either the refreshed card or the card it was given.
            if (orderBuilder == null)
                throw new ArgumentNullException("orderBuilder");
            if (card == null)
                throw new ArgumentNullException("card");
            if (discountDisplayAction == null)
                throw new ArgumentNullException("discountDisplayAction");

            // A non-null return is the discount to apply; it goes into the order through the
            // Discounts service, and the applied item goes to the display callback.
            var previousDiscount = JalneLioDiscountProcessor.ApplyDiscount(orderBuilder, card.DiscountInfo);
            if (previousDiscount != null)
            {
                discountDisplayAction(ServiceFactory.Instance.Discounts.ApplyDiscount(orderBuilder.ToBaseOrder(), previousDiscount));
            }
            // The discount changed the order sums, so the card is fetched again. The display above
            // happens before this refresh, and a null refresh keeps the old card.
            if (previousDiscount != null)
            {
                Log.DebugFormat("Recived card info. CardExternalId=[{0}]", card.Identity.PrintableExternalId);
                var updatedCard = UpdateOrder(orderBuilder.ToBaseOrder(), pointOfSaleId);
                if (updatedCard != null)
                    card = updatedCard;
            }
            // Adds the bonus only once, so repeated swipes do not add it again.
            if (!orderBuilder.BonusItems.HasJalneLioBonus())
                orderBuilder.AddOrUpdateJalneLioBonus(card.Identity);
            // Queued on the UI dispatcher so the payment page redraws its sums after the order
            // changed.
            UiDispatcher.ExecuteAsync(() => Events.OnPaymentPageUpdateSumsOnView(null));
            return card;
        }

        public static JalneLioCard TryGetJalneLioCard(PlastekCard plastekCard)
        {
            // Runs under a progress bar. The lookup key joins number, pin and type with "=", and a
            // failed lookup gives null.
            return Controller.ViewManager.ExecuteWithProgressBar(() =>
            {
                var cardNumber = plastekCard.Number + "=" + plastekCard.Pin + "=" + plastekCard.Type;
                return (TryGetJalneLioCardSafe(cardNumber, UserSearchScope.PaymentSystem));
            }, JalneLioLocalResources.RequestingJalneLioCardInfo);
        }

        public static JalneLioCard TryGetJalneLioCard(EvtazoCard evtazoCard)
        {
            // On a failed or empty lookup, the delegate falls back to a bare card built from the
            // number with the Default id type instead of returning null.
            return Controller.ViewManager.ExecuteWithProgressBar(() =>
            {
                var number = evtazoCard.Identity.GetCardNumberForJalneLioRequest();
                return TryGetJalneLioCardSafe(number, UserSearchScope.PaymentSystem) ?? new JalneLioCard(new JalneLioCardIdentity(number, JalneLioExternalIdType.Default));
            }, JalneLioLocalResources.RequestingEvtazoCardInfo);
        }

        private static JalneLioCard TryGetJalneLioCardSafe(string track, UserSearchScope searchScope)
        {
            // Both catch blocks do the same thing: the exception is logged, its message is shown
            // as a UI error under the jalneLio title, and null is returned.
            try
            {
                return JalneLioServiceFacade.Instance.GetCardInfoForNumber(track, searchScope);
            }
            catch (JalneLioException ex)
            {
                Log.Error(ex);
                ServiceFactory.Instance.Messages.AddErrorMessage(ex.Message, MessagesResources.jalneLio);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                ServiceFactory.Instance.Messages.AddErrorMessage(ex.Message, MessagesResources.jalneLio);
            }
            return null;
        }
    }
}
