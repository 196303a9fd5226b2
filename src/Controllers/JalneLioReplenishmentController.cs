/*
 * Popup controller for replenishing a card. Card-reader reads set the model's card. The replenish
 * button looks up the wallets for that card's identity, picks one, and passes the entered sum to
 * JalneLioOperationsController to create and bill the order. The static button event is detached
 * in DisposeCore.
 */
namespace Brarovo.CashServer.PaymentSystem.jalneLio.Controllers
{
    using System.Linq;
    using System.Windows;
    using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
    using Brarovo.CashServer.PaymentSystem.jalneLio.Models;
    using Brarovo.Data;
    using Brarovo.Framework.Common;
    using Brarovo.Framework.Common.CardProcessor;
    using Brarovo.Front.Controllers.Core;
    using Brarovo.Front.Controllers.Core.Interfaces;
    using Front.Common;
    using Front.Common.Ui.MvcFramework;
    using Front.Localization.Resources;

    /// <summary>
    /// Контроллер окна пополнения карты
    /// </summary>
    internal sealed class JalneLioReplenishmentController : PopupController
    {
        /// <summary>
        /// Its Card is set by card reads and read by the replenish handler.
        /// </summary>
        private readonly JalneLioReplenishmentModel model;

        /// <summary>
        ///  ctor.
        /// </summary>
        /// <param name="model">модель окна пополнения</param>
        /// <param name="popup">popup</param>
        /// <param name="inputEvents">объект обеспечивающий работу с картридером</param>
        public JalneLioReplenishmentController(JalneLioReplenishmentModel model, IPopup popup, IInputObservable inputEvents) : base(popup)
        {
            this.model = model;
            // A static event, so it must be detached in DisposeCore, or the controller stays
            // referenced after it closes.
            Events.ReplenishJalneLioCard += Events_ReplenishJalneLioCard;

            // Subscribes to the plain card format at priority 100; the subscription is disposed
            // together with the controller.
            this.AddDisposable(
                inputEvents.SubscribeToCardRolled(
                    OnCardRolledEvent,
                    OnCardError,
                    "jalneLio",
                    100));
        }

        protected override void DisposeCore()
        {
            base.DisposeCore();
            Events.ReplenishJalneLioCard -= Events_ReplenishJalneLioCard;
        }

        /// <summary>
        /// Обработчик ошибки чтения карточки из картридера
        /// </summary>
        private static void OnCardError(object sender, EventArgs<object> e)
        {
            // Only string error values are shown, and any other value is ignored.
            var error = e.Value as string;
            if (error == null)
            {
                return;
            }

            UiDispatcher.Execute(() => ViewManager.MessageBox.ShowError(error));
        }

        /// <summary>
        /// Обработчик чтения карточки из картридера
        /// </summary>
        private void OnCardRolledEvent(object sender, CardRolledEventArgs e)
        {
            // Other card types leave the current card unchanged; the event is not marked handled
            // and the popup stays open.
            var jalneLioCard = e.CardInfo as JalneLioCard;
            if (jalneLioCard != null)
            {
                this.model.Card = jalneLioCard;
            }
        }

        /// <summary>
        /// Обработчик кнопки пополнения карты
        /// </summary>
        private void Events_ReplenishJalneLioCard(object sender, RoutedEventArgs e)
        {
            // Pressing replenish with no card read throws instead of returning.
            var card = this.model.Card;
            if (card == null)
            {
                throw new System.InvalidOperationException("model.Card is null");
            }

            // Without a selected payment type the handler returns with no message.
            if (JalneLioParserContext.SelectedJalneLioPaymentType == null)
            {
                return;
            }

            global::jalneLio.Service.Contracts.Front.Data.UserWallet[] wallets;
            try
            {
                // Wallets are fetched by the card's external id using the search scope of its id
                // type; a JalneLioException is logged and shown, and other exceptions propagate.
                wallets = JalneLioServiceFacade.Instance.GetUserWallets(
                    card.Identity.ExternalId,
                    card.Identity.ExternalIdType.ToUserSearchScope());
            }
            catch (JalneLioException error)
            {
                Log.Error(error);
                Controller.MessageBox.ShowError(error.Message);
                return;
            }

            if (!wallets.Any())
            {
                Controller.MessageBox.ShowInfo(JalneLioLocalResources.UserHasNoWallets);
                return;
            }

            System.Guid walletId;

            // A single wallet is used directly; with several, the user picks one, and a cancelled
            // choice leaves the popup open.
            if (wallets.Count() == 1)
            {
                walletId = wallets.Single().Id;
            }
            else
            {
                var selectedWallet = JalneLioViewManager.ShowWalletsForReplenishmentPopup(wallets);
                if (selectedWallet is null)
                {
                    return;
                }

                walletId = selectedWallet.Id;
            }

            // The sum is taken from the numpad as entered; the popup closes even if the order
            // creation returns early.
            var sum = this.model.SumNumpadState.DecimalValue;
            JalneLioOperationsController.Instance.CreateOrderWithReplenishProductAndNavigateToCashPage(
                card.Identity, sum, walletId);
            this.ClosePopup();
        }
    }
}
