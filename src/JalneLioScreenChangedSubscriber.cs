/*
 * Keeps an order in step with the jalneLio bonus service as front screens change. Opening order
 * edit registers a card-rolled handler, which adds the rolled card's bonus to the order and, for
 * online cards, activates a keyword and reports the result in popups. Leaving the screen removes
 * that handler; it is kept in one static field. Opening the payment page rebuilds the jalneLio
 * data on an order builder: removable jalneLio payments and bonuses are dropped, the card is
 * refreshed or looked up by phone for delivery orders, and discounts and a bonus payment are
 * applied. The caller then saves the builder with the lock token, and popups gathered during this
 * work are shown together at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using jalneLio.Service.Contracts.Front.Data;
using jalneLio.Service.Contracts.Front.Data.PromoActions;
using log4net;
using Brarovo.CashServer.PaymentSystem.jalneLio.Cheque;
using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
using Brarovo.CashServer.PaymentSystem.jalneLio.Payment;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Deliveries;
using Brarovo.CashServer.Services.Data.Discounts;
using Brarovo.CashServer.Services.Data.LockInfo;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.Data.PriceList;
using Brarovo.CashServer.Services.EntityBuilders.Orders;
using Brarovo.CashServer.Services.Extensions;
using Brarovo.Data;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Common.Ui.MvcFramework;
using Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.Products;
using Brarovo.Front.Controllers;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Framework.Common.Currency;
using Brarovo.Framework.Common.Phone;
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Front.Localization.Resources;
using Brarovo.Framework.Localization;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    /// <summary>
    /// Класс, отвечающий за синхронизацию с jalneLio на основе событий Braratro.Front.API,
    /// </summary>
    internal static partial class JalneLioScreenChangedSubscriber
    {
        private static readonly LogWrapper LogWrapper = new LogWrapper(typeof(JalneLioScreenChangedSubscriber));

        private static ILog Log
        {
            get { return LogWrapper.Log; }
        }

        /// <summary>
        /// Подписка на события.
        /// </summary>
        public static void OnNavigatedToOrderEdit(IOrderEditScreen screen)
        {
            // The configured flag is logged before it is checked, so the log shows every
            // navigation, including those that return early.
            Log.Info($"OnNavigatedToOrderEdit: {JalneLioCommon.IsJalneLioConfigured()}");
            if (!JalneLioCommon.IsJalneLioConfigured())
            {
                return;
            }

            // The card handler is registered only when this flag is off. The lambda captures the
            // screen and reads screen.Order.Id only when a card is rolled, so it uses the order
            // shown at that moment, not the one shown at registration.
            if (!JalneLioFrontConfig.Instance.MuteForPlatiusApiPlugin)
            {
                cardRolledHandler = (_, args) => OnCardRolled(screen.Order.Id, args);
                Log.Info("AddCardRolledHandler Plazius");
                CardProcessor.Instance.AddCardRolledHandler(cardRolledHandler, JalneLioPaymentActions.OnCardError, "jalneLio");
            }
        }

        /// <summary>
        /// Removes the handler stored in the static field and sets the field to null, so a second
        /// call, or a call with no handler registered, does nothing.
        /// </summary>
        public static void OnNavigatedFromOrderEdit()
        {
            Log.Info($"OnNavigatedFromOrderEdit");
            if (cardRolledHandler != null)
            {
                Log.Info("RemoveCardRolledHandler Plazius");
                CardProcessor.Instance.RemoveCardRolledHandler(cardRolledHandler);
                cardRolledHandler = null;
            }
        }

        /// <summary>
        /// Holds one handler at a time and is shared by both navigation methods; a new registration
        /// overwrites the stored reference.
        /// </summary>
        private static EventHandler<CardRolledEventArgs> cardRolledHandler;

        /// <summary>
        /// Событие считывания карты. Листание карты jalneLio.
        /// В случае считывания карты jalneLio - добавляет платеж и удаляет из платежей предыдущие платежи за счет бонусов
        /// если полученная согласно процедуре сумма за счет бонусов равна нулю - корректирует способ оплаты по умолчанию (убирает бонусы) для поддержки совместимости с итогом журналов на офисе
        /// </summary>
        private static void OnCardRolled(Guid orderId, CardRolledEventArgs e)
        {
            if (!JalneLioCommon.IsJalneLioConfigured())
            {
                return;
            }

            // A null CardInfo gives a null card, and the method returns without marking the event
            // handled.
            var card = (JalneLioCard)e.CardInfo;
            if (card == null)
            {
                return;
            }

            // The event is marked handled before the order lookup, so it still counts as handled
            // when the order can no longer be found.
            e.Handled = true;
            var order = ServiceFactory.Instance.FrontEntities.TryGet<IBaseOrderEntity>(orderId);
            if (order == null)
            {
                return;
            }

            // The bonus is added for offline cards too; only keyword activation, which needs the
            // service, is skipped for them.
            order.Builder.AddOrUpdateJalneLioBonus(card.Identity);
            if (card.IsOffline)
            {
                return;
            }

            ActivateKeyword(order, card.Identity);
        }

        private static void ActivateKeyword([NotNull] IBaseOrderEntity order, [NotNull] JalneLioCardIdentity jalneLioCardIdentity)
        {
            if (order == null)
            {
                throw new ArgumentNullException(nameof(order));
            }

            // Looks up the point of sale by order id and uses the default jalneLio payment type
            // for the activation call.
            try
            {
                // A null result is logged and ignored, while a JalneLioException becomes an error
                // message for the user; any other exception propagates to the card processor.
                var activationResult = JalneLioOperations.CallActivateKeyword(order, jalneLioCardIdentity, JalneLioCommon.GetDefaultJalneLioPaymentType(), JalneLioPluginContext.PointOfSaleService.GetPointOfSale(order.Id));
                if (activationResult == null)
                {
                    Log.Debug("KeywordActivationResult is null");
                    return;
                }

                ProcessActivationResult(order, activationResult);
            }
            catch (JalneLioException exception)
            {
                ServiceFactory.Instance.UserInteraction.SendErrorMessage(exception.Message);
            }
        }

        private static void ProcessActivationResult([NotNull] IBaseOrderEntity order, [NotNull] KeywordActivationResult activationResult)
        {
            if (activationResult == null)
            {
                throw new ArgumentNullException(nameof(activationResult));
            }

            Log.Info("KeywordActivationResult: " + activationResult.Status);

            // The card is built from the activation result, not taken from the rolled card, so the
            // popups show the data the service returned.
            var card = JalneLioServiceFacade.GetJalneLioCard(activationResult.CardInfo);
            switch (activationResult.Status)
            {
                // On success a popup appears only if the card carries a positive bonus payment.
                // Otherwise a warning is logged and the switch exits.
                case KeywordActivationStatus.Success:

                    if (!RetrieveJalneLioBonusPayment(card).HasValue)
                    {
                        Log.Warn("Payments in activation result were not found.");
                        break;
                    }

                {
                    var description = string.Format(JalneLioLocalResources.KeywordActivationSuccess, activationResult.FreeProductName);
                    UiDispatcher.ExecuteAsync(() => JalneLioViewManager.ShowUserInfoPopup(card, description));
                }
                    break;
                // KeywordNotFound, KeywordAlreadyUsedByOtherCard and PromoActionAlreadyUsed end
                // with no message to the user, and statuses not listed here also pass through
                // silently.
                case KeywordActivationStatus.KeywordNotFound:
                    break;
                case KeywordActivationStatus.LowOrderSum:
                {
                    // Shows how much more the order needs. Example: MinOrderSum 1000 and a current
                    // result sum of 750 give 250 in the message.
                    var description = string.Format(
                            JalneLioLocalResources.KeywordActivationLowOrderSum,
                            (activationResult.MinOrderSum - ServiceFactory.Instance.Orders.GetResultSum(order, null, null)).MoneyToString());
                    UiDispatcher.ExecuteAsync(() => JalneLioViewManager.ShowUserInfoPopup(card, description));
                }
                    break;
                case KeywordActivationStatus.PromoDishChoose:
                    // An order already in Bill status gets only a warning, and no free product is
                    // chosen for it.
                    if (order.Status == OrderStatus.Bill)
                    {
                        UiDispatcher.ExecuteAsync(JalneLioViewManager.ShowFreeProductForOrderInBillWarning);
                    }
                    else
                    {
                        // Here Execute is used, while the other cases use ExecuteAsync. The chosen
                        // product goes to Events.OnProductSelected with a null sender, and closing
                        // the popup without a choice adds nothing.
                        UiDispatcher.Execute(() =>
                        {
                            var product = JalneLioViewManager.ShowFreeProductChoosePopup(order, activationResult.PromoDishesCodes);
                            if (product != null)
                            {
                                Events.OnProductSelected(null, product);
                            }
                        });
                    }
                    break;
                case KeywordActivationStatus.KeywordAlreadyUsedByOtherCard:
                    break;
                case KeywordActivationStatus.PromoActionAlreadyUsed:
                    break;
            }
        }

        /// <summary>
        /// Обработка перехода на страницу оплаты.
        /// </summary>
        internal static void OnNavigatedToPaymentPage(Guid orderId, ILockedObjectsToken token)
        {
            // A null builder means jalneLio is not configured, the order is already closed, the
            // delivery order was skipped, or an error was caught. In each of these cases nothing
            // is saved.
            var orderBuilder = OnAddItemsPaymentPage(orderId);
            if (orderBuilder == null)
            {
                return;
            }

            // All changes made on the builder are saved only here, under the caller's lock token.
            orderBuilder.ToBaseOrder().Save(token);
        }

        /// <summary>
        /// Событие добавление информации plazius'a на страницу с оплатой и принятии решения о списании
        /// </summary>
        private static IBaseOrderBuilder OnAddItemsPaymentPage(Guid orderId)
        {
            if (!JalneLioCommon.IsJalneLioConfigured())
            {
                return null;
            }

            try
            {
                // This type can be replaced later by its base type when bonuses cannot cover the
                // whole order.
                var paymentType = JalneLioCommon.GetJalneLioPaymentType();
                Log.DebugFormat("Bonus payment type [{0}]", paymentType);
                var order = ServiceFactory.Instance.FrontEntities.Get<IBaseOrderEntity>(orderId);
                // Any payment of a non-combinable type counts as closing the order.
                var hasClosingPayments = order.GetPaymentItems().Any(i => !i.Type.Combinable);
                // Если заказ уже оплачен, то не считываем.
                if (hasClosingPayments)
                {
                    return null;
                }

                var deliveryOrder = order as IDeliveryOrderEntity;
                var jalneLioAutomationOption = ServiceFactory.Instance.Config.DeliverySettings.JalneLioAutomationOption;
                // With this delivery option, delivery orders are processed only if they already
                // carry a jalneLio payment.
                if (deliveryOrder != null && jalneLioAutomationOption == JalneLioAutomationOption.NO_REGISTER_NO_CAMPAIGNS)
                {
                    var hasJalneLioPayment = deliveryOrder.GetPaymentItems().Any(p => p.BaseType.IsJalneLio());
                    if (!hasJalneLioPayment)
                    {
                        return null;
                    }
                }

                var pointOfSaleId = JalneLioPluginContext.PointOfSaleService.GetPointOfSale(orderId);
                Log.DebugFormat("Bonus in order [{0}]", order);
                // Returns the refreshed card for the order, or null when no card is attached. The
                // null case is handled below.
                var card = JalneLioOperations.UpdateOrder(order, pointOfSaleId);
                Log.DebugFormat("Result [{0}]", card);
                // The builder starts from the saved order; the removals and additions below change
                // only the builder until the caller saves it.
                var orderBuilder = order.CreateBuilder();
                // Prepayments and non-deletable items are kept; every other deletable jalneLio
                // bonus is rebuilt from the fresh card data below.
                orderBuilder.Payments.RemoveAll(i => !i.Prepay && CanRemoveItem(i));
                orderBuilder.BonusItems.RemoveAll(CanRemoveItem);
                if (card == null)
                {
                    // SingleOrDefault throws if more than one zero-sum jalneLio payment exists;
                    // the catch block then reports it.
                    var cardPaymentItem = order.GetPaymentItems().OfType<JalneLioPaymentItem>().SingleOrDefault(i => i.Sum == 0);
                    if (cardPaymentItem != null)
                    {
                        // Если подключена карта с нулевой некорректируемой доступной суммой - добавляем её в заказ, так как больше не считываем.
                        orderBuilder.AddOrUpdateJalneLioBonus(cardPaymentItem.JalneLioCardIdentity);
                    }
                    else if (deliveryOrder != null)
                    {
                        // For a delivery order with no card, a card is looked up from a
                        // preliminary jalneLio payment or from the delivery phone.
                        card = TryAddBonusAndDiscountToCustomer(deliveryOrder, pointOfSaleId);
                    }

                    if (card == null)
                    {
                        return orderBuilder;
                    }
                }

                // When the service is unavailable, the builder is still returned with the old
                // jalneLio items removed, so the save stores the order without them.
                if (!JalneLioServiceFacade.Instance.IsJalneLioAvailable())
                {
                    return orderBuilder;
                }

                var popups = new List<Action>();
                // Disposable.Create runs its action when the using block ends, including early
                // returns and thrown exceptions. The popups queued so far are then shown in order
                // by one asynchronous UI call.
                using (Disposable.Create(
                    () => UiDispatcher.ExecuteAsync(() =>
                        {
                            foreach (var action in popups)
                            {
                                action();
                            }
                        })))
                {
                    // The callback queues a discount popup for each applied discount item, but
                    // only for orders that are not delivery orders.
                    card = JalneLioOperations.TryToApplyDiscount(
                        orderBuilder,
                        card,
                        appliedDiscountItem =>
                        {
                            if (deliveryOrder == null)
                            {
                                popups.Add(() => ServiceFactory.Instance.UserInteraction.ShowOk(
                                    JalneLioOperations.GetDiscountItemDescription(appliedDiscountItem),
                                    CommonUILocalResources.Information));
                            }
                        },
                        pointOfSaleId);
                    // The bonus amount is read from the card after discounts are applied, so it
                    // reflects the card returned by TryToApplyDiscount.
                    var jalneLioBonusPayment = RetrieveJalneLioBonusPayment(card);

                    if (card.PaymentItems != null && card.PaymentItems.Count > 0)
                    {
                        Log.DebugFormat("Adding payment items to order.");
                        // The card's own payment items are added first. Repeats of the same type,
                        // sum and identity are skipped by TryAddJalneLioPaymentItem.
                        foreach (var paymentItem in BraratroPaymentHelper.GetJalneLioPaymentItems(card))
                        {
                            TryAddJalneLioPaymentItem(orderBuilder, paymentItem);
                        }
                    }

                    if (jalneLioBonusPayment.HasValue)
                    {
                        // Вычисляем результирующую сумму оплаты.
                        var paymentSum = Math.Min(ServiceFactory.Instance.Orders.GetResultSum(order, null, null), jalneLioBonusPayment.Value).CurrencySpecificMoneyRound(false);
                        if (paymentSum == 0)
                        {
                            Log.Debug(
                                $"Result payment sum is zero. Skip adding {paymentType.Name} " + $"sum {jalneLioBonusPayment} to order {order.Id}.");
                            return orderBuilder;
                        }

                        // Continuing the example, 120 is less than 500, so a configurable type is
                        // replaced by its base type.
                        if (paymentType is ConfigurablePaymentType configurablePaymentType && paymentSum < ServiceFactory.Instance.Orders.GetResultSum(order, null, null))
                        {
                            // Если оставшаяся сумма не может быть оплачена в Бонусах, то будем оплачивать Наличными.
                            paymentType = configurablePaymentType.BasePaymentType;
                        }

                        // Проверяем наличие оплаты jalneLio этого типа в заказе.
                        if (orderBuilder.GetPaymentItems().OfType<JalneLioPaymentItem>().Any(p => p.Type == paymentType))
                        {
                            // Only one jalneLio payment per type is added, so any earlier item of
                            // this type, including one just added from the card, stops here.
                            Log.Debug($"Payment item of type {paymentType.Name} has already been added to order {order.Id}.");
                            return orderBuilder;
                        }

                        // The limit is MaxPaymentSum plus TotalDiscountSum. Example: 300 + 50
                        // allows up to 350, while 400 throws; the catch below logs it and returns
                        // null, so nothing is saved.
                        if (paymentSum > card.MaxPaymentSum + card.TotalDiscountSum)
                        {
                            throw new ArgumentOutOfRangeException(
                                "jalneLioPaymentSum",
                                paymentSum,
                                string.Format("PaymentSum ({0}) cannot be greater than MaxPaymentSum ({1})", paymentSum, card.MaxPaymentSum + card.TotalDiscountSum));
                        }

                        var newPaymentItem = new JalneLioPaymentItem(
                            Guid.NewGuid(),
                            paymentType,
                            paymentSum,
                            card.Identity,
                            null,
                            card.DiscountSums,
                            card.PromoCode,
                            null)
                        {
                            Comment = card.PrintableComment,
                            MaxSum = card.MaxPaymentSum + card.TotalDiscountSum
                        };
                        
                        // A duplicate makes this return false, and then no cheque is printed and
                        // no payment popup is queued.
                        if (!TryAddJalneLioPaymentItem(orderBuilder, newPaymentItem))
                        {
                            return orderBuilder;
                        }

                        // For non-delivery orders a notification cheque is printed, or its XML is
                        // logged when printing is turned off, and a popup is queued.
                        if (deliveryOrder == null)
                        {
                            var paymentNotificationCheque = new JalneLioPaymentNotificationCheque(order, card);
                            if (!JalneLioFrontConfig.Instance.IgnorePrintPaymentNotificationCheque)
                            {
                                paymentNotificationCheque.Print();
                            }
                            else
                            {
                                Log.Info($"Ignore print payment notification cheque. With content:\n{paymentNotificationCheque.ToXDoc()}");
                            }

                            popups.Add(() =>
                            {
                                var description = string.Format(JalneLioLocalResources.PaymentAddedToOrderByJalneLio, JalneLioCommon.GetPaymentSystemName());
                                JalneLioViewManager.ShowUserInfoPopup(card, description);
                            });
                        }
                    }

                    return orderBuilder;
                }
            }
            catch (Exception exception)
            {
                // Every error is logged and shown as a jalneLio message; returning null keeps the
                // caller from saving a partly built order.
                Log.Error(exception);
                ServiceFactory.Instance.Messages.AddErrorMessage(exception.Message, MessagesResources.jalneLio);
                return null;
            }
        }

        private static bool TryAddJalneLioPaymentItem([NotNull] IBaseOrderBuilder orderBuilder, [NotNull] JalneLioPaymentItem newPaymentItem)
        {
            if (orderBuilder == null)
            {
                throw new ArgumentNullException(nameof(orderBuilder));
            }

            if (newPaymentItem == null)
            {
                throw new ArgumentNullException(nameof(newPaymentItem));
            }

            // An item is a duplicate when its type and sum match and its card identities are equal
            // or both null. Example: an existing item of type T, sum 100, with no identity blocks
            // a new item of type T, sum 100, with no identity.
            var itemAlreadyExists = orderBuilder.GetPaymentItems().OfType<JalneLioPaymentItem>().Any(p =>
                p.Type == newPaymentItem.Type && p.Sum == newPaymentItem.Sum && (p.JalneLioCardIdentity?.Equals(newPaymentItem.JalneLioCardIdentity)
                                                                                 ?? newPaymentItem.JalneLioCardIdentity == null));
            if (itemAlreadyExists)
            {
                Log.Debug($"Payment item of type: '{newPaymentItem.Type.Name}' ({newPaymentItem.Type.Id}) with sum: '{newPaymentItem.Sum}' has already been added in order '{orderBuilder.Id}'.");
                if (newPaymentItem.JalneLioCardIdentity != null)
                {
                    Log.Debug($"Payment item ExternalId: {newPaymentItem.JalneLioCardIdentity.ExternalId}");
                }
                return false;
            }

            orderBuilder.Payments.Add(newPaymentItem);
            Log.Debug($"Payment item of type: '{newPaymentItem.Type.Name}' ({newPaymentItem.Type.Id}) with sum: '{newPaymentItem.Sum}' was added in order '{orderBuilder.Id}'.");
            if (newPaymentItem.JalneLioCardIdentity != null)
            {
                Log.Debug($"Payment item ExternalId: '{newPaymentItem.JalneLioCardIdentity.ExternalId}'");
            }

            return true;
        }

        /// <summary>
        /// Попытка добавления бонуса и скидки с помощью телефона.
        /// </summary>
        /// <param name="deliveryOrder">Заказ доставки.</param>
        /// <param name="pointOfSaleId">Точка продаж.</param>
        /// <returns>jalneLio-карта.</returns>
        [CanBeNull]
        private static JalneLioCard TryAddBonusAndDiscountToCustomer([NotNull] IDeliveryOrderEntity deliveryOrder, Guid? pointOfSaleId)
        {
            if (deliveryOrder == null)
            {
                throw new ArgumentNullException(nameof(deliveryOrder));
            }

            // A preliminary jalneLio payment takes priority over the delivery phone, and its card
            // identity and payment type are reused for the discount request.
            var delivery = deliveryOrder.Delivery;
            var customer = delivery.GetCustomer();
            var preliminaryPayment = deliveryOrder.GetPaymentItems().OfType<JalneLioPaymentItem>().FirstOrDefault(i => i.IsPreliminary);

            if (preliminaryPayment != null)
            {
                return ActivateDeliveryOrderDiscount(deliveryOrder, preliminaryPayment.JalneLioCardIdentity, pointOfSaleId, preliminaryPayment.Type);
            }

            // The phone is normalized for the current UI culture; an empty result means no
            // customer can be bound, so null is returned.
            var phone = PhoneUtils.TryNormalize(delivery.Phone, Localizer.Culture.Name);
            if (!string.IsNullOrEmpty(phone))
            {
                // The customer is bound first, and then the phone-based identity is added to the
                // order as a bonus before the discount is requested.
                JalneLioServiceFacade.Instance.BindNewCustomer(phone);
                var cardIdentity = new JalneLioCardIdentity(phone, JalneLioExternalIdType.PhoneNumber);
                deliveryOrder.Builder.AddOrUpdateJalneLioBonus(cardIdentity);

                return ActivateDeliveryOrderDiscount(deliveryOrder, cardIdentity, pointOfSaleId);
            }

            return null;
        }

        private static JalneLioCard ActivateDeliveryOrderDiscount([NotNull] IDeliveryOrder deliveryOrder, [NotNull] JalneLioCardIdentity jalneLioCardIdentity,
                                                                 Guid? pointOfSaleId, IPaymentType jalneLioPaymentType = null)
        {
            // Falls back to the default jalneLio payment type when no type is passed.
            var paymentType = jalneLioPaymentType ?? JalneLioCommon.GetDefaultJalneLioPaymentType();
            // The request is built from the delivery order with the card's external id and id
            // type, so the discount is worked out for this customer.
            var requestInfo = deliveryOrder.ToJalneLioRequestInfo(paymentType, jalneLioCardIdentity.ExternalId, jalneLioCardIdentity.ExternalIdType, pointOfSaleId);
            return JalneLioServiceFacade.Instance.GetDiscount(requestInfo);
        }

        /// <summary>
        /// Returns null for a zero or negative payment sum, so callers treat it as having no bonus
        /// payment. Positive sums are passed through NormalizeSumForJalneLio.
        /// </summary>
        private static decimal? RetrieveJalneLioBonusPayment(JalneLioCard jalneLioCard)
        {
            var paymentSum = jalneLioCard.PaymentSum;
            Log.DebugFormat("Payment [{0}]", paymentSum);
            if (paymentSum <= 0)
            {
                return null;
            }

            return paymentSum.NormalizeSumForJalneLio();
        }

        private static bool CanRemoveItem(BaseBonusItem bonusItem)
        {
            // Only deletable jalneLio bonuses are removed; bonuses from other systems stay in the
            // order.
            return bonusItem.AllowDelete && bonusItem is JalneLioBonus;
        }

        private static bool CanRemoveItem(IPaymentItem paymentItem)
        {
            // Only jalneLio payments not yet processed are removed; processed payments and
            // payments of other systems stay in the order.
            return paymentItem is JalneLioPaymentItem && paymentItem.Status == PaymentItemStatus.New;
        }
    }
}
