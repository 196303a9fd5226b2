/*
 * Connects card swipes to the order being edited. Subscribing stores the order builder and
 * registers the swipe handlers. A swiped card is matched to a JalneLio card, and the result is
 * either offered as a payment on a delivery order or added as a bonus and, when online, processed
 * into payment items. Those items and bonus changes go back out through the base class events.
 * Before change is shown, it can offer to turn the change into a replenishment.
 */
using System;
using System.Linq;
using jalneLio.Service.Contracts.Front.Data;
using jalneLio.Service.Contracts.Front.Data.CardMask;
using jalneLio.Service.Contracts.Front.Exceptions;
using Brarovo.CashServer.PaymentSystem.jalneLio.Controllers;
using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
using Brarovo.CashServer.PaymentSystem.jalneLio.Evtazo;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.LockInfo;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.EntityBuilders.Deliveries;
using Brarovo.CashServer.Services.EntityBuilders.Orders;
using Brarovo.CashServer.Services.Extensions;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Front.Controllers;
using Brarovo.Front.Localization.Resources;
using Brarovo.CashServer.PaymentSystem.Plastek;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    internal sealed class JalneLioPaymentActions : BasePaymentAction
    {
        /// <summary>
        /// Assigned in SubscribeToCardSlide and read by the swipe handlers and RemoveBonus.
        /// Unsubscribing does not clear it.
        /// </summary>
        private IBaseOrderBuilder savedCurrentOrder;

        public override void SubscribeToCardSlide(IBaseOrderBuilder orderBuilder)
        {
            savedCurrentOrder = orderBuilder;
            // When MuteForPlatiusApiPlugin is set, no handler is added here, and
            // UnSubscribeToCardSlide also removes nothing.
            if (!JalneLioFrontConfig.Instance.MuteForPlatiusApiPlugin)
            {
                // The same handler pair is registered under two keys. The plastek registration
                // below passes no error handler.
                CardProcessor.Instance.AddCardRolledHandler(OnCardRolled, OnCardError, "jalneLio");
                CardProcessor.Instance.AddCardRolledHandler(OnCardRolled, OnCardError, "jalneLioEvtazo");

                // The plastek handler is added when a Plastek or a Evtazo card mask is configured.
                if (FrontSettings.Instance.Settings.CardMasks.Any(cardMask => cardMask.MaskType == CardMaskInfoType.Plastek)
                    || FrontSettings.Instance.Settings.CardMasks.Any(cardMask => cardMask.MaskType == CardMaskInfoType.Evtazo))
                    CardProcessor.Instance.AddCardRolledHandler(OnCardRolled, null, "plastek", 10);
            }
        }

        public override void UnSubscribeToCardSlide()
        {
            if (!JalneLioFrontConfig.Instance.MuteForPlatiusApiPlugin)
                CardProcessor.Instance.RemoveCardRolledHandler(OnCardRolled);
        }

        public override bool BeforeChangeShow(IBaseOrder order, decimal changeSum)
        {
            // Each early exit returns true when the replenish offer does not apply: no JalneLio
            // payment, the setting is off, there is no JalneLio bonus on the order, or there is no
            // replenish product.
            if (JalneLioCommon.GetPaymentTypeFromOrderOrDefault(order.GetPaymentItems()) == null)
                return true;
            if (!FrontSettings.Instance.Settings.SuggestReplenishForChange)
                return true;
            var jalneLioBonus = order.BonusItems.GetJalneLioBonus();
            if (jalneLioBonus == null)
                return true;
            if (JalneLioCommon.GetJalneLioPaymentSystem()?.ReplenishProduct == null)
                return true;
            var replenishSum = JalneLioViewManager.ShowReplenishForChangePopup(changeSum, FrontSettings.Instance.Settings.MinDenominationForChange);
            // False is returned both when the popup yields no sum and after the replenish order
            // has been created.
            if (replenishSum == null)
                return false;
            JalneLioOperationsController.Instance.CreateOrderWithReplenishProductAndNavigateToCashPage(jalneLioBonus.JalneLioCardIdentity, replenishSum.Value, Guid.Empty);
            return false;
        }

        public override void OnNavigatingToPaymentScreen(Guid orderId, ILockedObjectsToken token)
        {
            JalneLioScreenChangedSubscriber.OnNavigatedToPaymentPage(orderId, token);
        }

        private void OnCardRolled(object sender, CardRolledEventArgs e)
        {
            // Swipes that arrive while a card is already being processed are ignored.
            if (JalneLioOperations.IsInCardProcessing)
                return;
            var evtazoCard = e.CardInfo as EvtazoCard;
            var jalneLioCard = e.CardInfo as JalneLioCard;
            var plastekCard = e.CardInfo as PlastekCard;
            if (evtazoCard == null && jalneLioCard == null && plastekCard == null)
                return;

            //если карта желтая( не динамическая), пытаемся сматчить ее с динамической
            if (evtazoCard != null)
                jalneLioCard = JalneLioOperations.TryGetJalneLioCard(evtazoCard);

            // The event is marked handled before the order type is known, so the early returns
            // below still leave it handled.
            e.Handled = true;

            if (plastekCard != null)
            {
                jalneLioCard = JalneLioOperations.TryGetJalneLioCard(plastekCard);
                // A Plastek card takes its JalneLio card from a match and leaves the event
                // unhandled, unlike the other two card kinds.
                e.Handled = false;
            }
            // A Evtazo or Plastek card with no matching loyalty card stops here.
            if (jalneLioCard == null)
                return;
            //если открыт заказ на доставку, мы не добавляем бонус в заказ - оператору сразу предлагается
            //заплатить данной картой
            if (savedCurrentOrder is IDeliveryOrderBuilder)
            {
                // A delivery order with no default JalneLio payment type drops the swipe.
                var jalneLioPaymentType = JalneLioCommon.GetDefaultJalneLioPaymentType();
                if (jalneLioPaymentType == null)
                    return;
                // The payment type and card are raised together on the UI dispatcher, and no bonus
                // is added for deliveries.
                UiDispatcher.ExecuteAsync(() => OnNewPaymentTypeWithCardInfoToAdd(this, new EventArgs<IPaymentType, ICardInfo>(jalneLioPaymentType, jalneLioCard)));
                return;
            }
            // The bonus is added at once for every matched card, and only online cards go on to
            // card processing, which runs asynchronously on the UI dispatcher.
            OnBonusItemAdded(this, new EventArgs<BaseBonusItem>(new JalneLioBonus(jalneLioCard.Identity)));
            if (!jalneLioCard.IsOffline)
                UiDispatcher.ExecuteAsync(() => OnCardRolledInternal(jalneLioCard));
        }

        private void OnCardRolledInternal(JalneLioCard card)
        {
            if (card == null)
                throw new ArgumentNullException(nameof(card));
            try
            {
                var defaultPaymentType = JalneLioCommon.GetDefaultJalneLioPaymentType();
                // AddNewPaymentItem is passed as the callback, so each payment item that
                // processing produces is raised through OnNewPaymentItemAdded.
                JalneLioOperations.ProcessCard(savedCurrentOrder, card, AddNewPaymentItem, defaultPaymentType);
            }
            catch (JalneLioException jalneLioException)
            {
                // Any JalneLioException is shown to the user. A disabled card also has its bonus
                // removed, so the bonus added in OnCardRolled does not stay on the order.
                ServiceFactory.Instance.UserInteraction.SendErrorMessage(jalneLioException.Message);
                if (jalneLioException.FaultReason == JalneLioFaultReason.BraratroCardIsDisabled)
                    RemoveBonus();
            }
        }

        public void AddNewPaymentItem(JalneLioPaymentItem item)
        {
            if (item == null)
                throw new ArgumentNullException(nameof(item));
            OnNewPaymentItemAdded(this, new EventArgs<IPaymentItem>(item));
        }

        public static void OnCardError(object sender, EventArgs<object> e)
        {
            // Only string payloads produce an error message, and other values are ignored.
            var message = e.Value as string;
            if (message == null)
                return;
            ServiceFactory.Instance.Messages.AddErrorMessage(message, MessagesResources.jalneLio);
        }

        private void RemoveBonus()
        {
            // Nothing is raised when the order carries no JalneLio bonus.
            var currentBonusItem = savedCurrentOrder.BonusItems.GetJalneLioBonus();
            if (currentBonusItem != null)
                OnBonusItemRemoved(this, new EventArgs<BaseBonusItem>(currentBonusItem));
        }
    }
}
