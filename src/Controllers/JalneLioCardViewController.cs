/*
 * Resolves a card either from a card-reader read or from a number typed on one of three numpads,
 * stores it in the model's Card and closes the popup with OK, or with Cancel and an error message.
 * Reads arrive through the card-reader subscriptions made in the constructor. Typed input reaches
 * the lookup through the view's OK routed event or through Enter in HandleKeyPress, and both go
 * through the parameterless Events_JalneLioCardViewOk. The lookup runs under a progress bar and,
 * depending on the search scope, parses a Evtazo track, authorizes a payment against the current
 * order or looks the number up directly. Subscriptions are released through AddDisposable, and the
 * static OK event handler is detached in DisposeCore.
 */
namespace Brarovo.CashServer.PaymentSystem.jalneLio.Controllers
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Input;
    using log4net;
    using global::jalneLio.Service.Contracts.Front.CsOperations;
    using global::jalneLio.Service.Contracts.Front.Data;
    using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
    using Brarovo.CashServer.PaymentSystem.jalneLio.Models;
    using Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface;
    using Brarovo.CashServer.PaymentSystem.jalneLio.Evtazo;
    using Brarovo.CashServer.PaymentSystem.jalneLio.Utils;
    using Brarovo.CashServer.Services.Data.Orders;
    using Brarovo.Common;
    using Brarovo.Data;
    using Brarovo.Framework.Common;
    using Brarovo.Framework.Common.CardProcessor;
    using Brarovo.Front.Common;
    using Brarovo.Front.Common.Ui;
    using Brarovo.Front.Common.Ui.MvcFramework;
    using Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.ValueInput;
    using Brarovo.Front.Controllers.Core;
    using Brarovo.Front.Controllers.Core.Interfaces;
    using Brarovo.Front.Controllers.Extensions;
    using Brarovo.Front.Controllers.Interfaces;
    using Brarovo.Front.Localization.Resources;

    using CashServerServicesData = Brarovo.CashServer.Services.Data;
    using CashServerServicesCore = Brarovo.CashServer.Services.Core;
    using DialogResult = Brarovo.Front.Common.MessageBox.DialogResult;

    public sealed class JalneLioCardViewController : PopupController, IKeyboardController
    {
        #region Fields

        /// <summary>
        /// Parser type for the plain card format; the constructor subscribes to it and to
        /// "jalneLioEvtazo".
        /// </summary>
        private static string ParserType => "jalneLio";

        private readonly JalneLioCardViewModel model;
        /// <summary>
        /// Not checked for null; when it is null, the Auto scope falls through to a plain number
        /// lookup instead of a payment authorization.
        /// </summary>
        private readonly IBaseOrderEntity order;

        #endregion

        #region Constructors

        internal JalneLioCardViewController(
            JalneLioCardViewModel model,
            Front.Controllers.Core.Interfaces.IPopup popup,
            IBaseOrderEntity order,
            IInputObservable inputEvents)
            : base(popup)
        {
            if (model == null)
                throw new ArgumentNullException("model");

            if (inputEvents == null)
                throw new ArgumentNullException("inputEvents");

            this.model = model;
            this.order = order;

            // Keeps a priority threshold holder of 10 on the card processor for as long as this
            // controller lives; the holder is disposed with it.
            this.AddDisposable(MainControllerInstance.Instance.CardProcessor.CreateProcessorPriorityThresholdHolder(10));
            // Listens for both the plain and the Evtazo card formats at the same priority of 10,
            // so either kind of swipe closes the popup.
            this.AddDisposable(inputEvents.SubscribeToCardRolled(this.OnCardRolledEvent, OnCardError, JalneLioCardViewController.ParserType, 10));
            this.AddDisposable(inputEvents.SubscribeToCardRolled(this.OnCardRolledEvent, OnCardError, "jalneLioEvtazo", 10));
            // A static event, so the handler must be removed in DisposeCore; otherwise the
            // controller stays referenced and would react to OK clicks from later popups.
            Front.Common.Ui.MvcFramework.Events.JalneLioCardViewOk += this.Events_JalneLioCardViewOk;
        }

        #endregion

        #region Methods

        protected override void DisposeCore()
        {
            base.DisposeCore();
            // Detaches the static OK handler after base disposal has released the card-reader
            // subscriptions.
            Front.Common.Ui.MvcFramework.Events.JalneLioCardViewOk -= this.Events_JalneLioCardViewOk;
        }

        private void Events_JalneLioCardViewOk(object sender, RoutedEventArgs e)
        {
            this.Events_JalneLioCardViewOk();
        }

        /// <summary>
        /// Shared path for the OK button and the Enter key: a found card closes with OK, a null
        /// card closes with Cancel and the not-found message.
        /// </summary>
        private void Events_JalneLioCardViewOk()
        {
            try
            {
                // A JalneLioException closes the popup with Cancel before the error shows; any
                // other exception is not caught here.
                this.model.Card = this.RetrieveCardByUserInput(
                    this.GetNumpadNumber(),
                    this.model.UserSearchType.ToUserSearchScope());
            }
            catch (JalneLioException e)
            {
                // The popup is closed before the error is shown, so the message does not appear
                // over it.
                this.ClosePopup(DialogResult.Cancel);
                ViewManager.MessageBox.ShowError(e.Message);
                return;
            }

            if (this.model.Card != null)
            {
                this.ClosePopup(DialogResult.OK);
                return;
            }

            this.ClosePopup(DialogResult.Cancel);
            ViewManager.MessageBox.ShowError(JalneLioLocalResources.JalneLioCardNotFound);
        }

        /// <summary>
        /// Получить карту замены в следующей последовательности:
        /// сначала считаем строку картой партнёра, если это так, то спрашиваем карту у jalnelio.
        /// если карта партнёра не найдена или номер не является картой партнёра, спрашиваем 
        /// выбранный тип номера jalneLio по номеру.
        /// </summary>
        private JalneLioCard RetrieveCardByUserInput(string number, UserSearchScope userSearchScope)
        {
            // The delegate's return value becomes result; the progress bar shows the requesting
            // message while it runs.
            var result = ViewManager.ExecuteWithProgressBar(delegate
            {
                // With external card input, the number is first tried as a Evtazo track; if that
                // parse gives no Evtazo card, the normal lookup runs.
                if (userSearchScope == UserSearchScope.ExternalCardInput)
                {
                    // Only the second track is filled, with the typed number as its content.
                    var magnetTrackData = new MagnetTrackData(null, number, null);
                    var card = new EvtazoCardParser().Parse(magnetTrackData) as EvtazoCard;
                    if (card != null)
                    {
                        return JalneLioOperations.TryGetJalneLioCard(card);
                    }
                }

                var selectedJalneLioPaymentType = JalneLioParserContext.SelectedJalneLioPaymentType;
                // Without a selected payment type no request is made, and the caller then reports
                // the card as not found.
                if (selectedJalneLioPaymentType == null)
                {
                    return null;
                }

                // In the Auto scope with an order, the number is sent as a discount-card external
                // id in a payment authorization for that order, and the authorization result is
                // returned as the card.
                if (userSearchScope == UserSearchScope.Auto && this.order != null)
                {
                    var paymentTypeCode = selectedJalneLioPaymentType.JalneLioPaymentCode;
                    var requestInfo = this.order.ToJalneLioRequestInfo(
                        selectedJalneLioPaymentType,
                        number,
                        JalneLioExternalIdType.DiscountCard);
                    // The payment type code is copied onto the request from the selected payment
                    // type.
                    requestInfo.PaymentTypeCode = paymentTypeCode;
                    return JalneLioServiceFacade.Instance.AuthorizePayment(requestInfo);
                }

                return JalneLioServiceFacade.Instance.GetCardInfoForNumber(number, userSearchScope);
            }, JalneLioLocalResources.RequestingJalneLioCardInfo);

            // The permission prompt runs only after a card was found through external input; a
            // refused permission turns the result into null, which the caller reports as not
            // found.
            if (userSearchScope == UserSearchScope.ExternalCardInput &&
                result != null &&
                !CheckDepositPaymentByCardNumberPermission())
            {
                return null;
            }

            return result;
        }

        private void OnCardRolledEvent(object sender, CardRolledEventArgs e)
        {
            // A Evtazo card is mapped through TryGetJalneLioCard; the event is then marked handled
            // and the popup closes with OK whatever that call returns.
            var evtazoCard = e.CardInfo as EvtazoCard;
            var jalneLioCard = e.CardInfo as JalneLioCard;
            // Reads of other card types are left unhandled and the popup stays open.
            if (evtazoCard == null && jalneLioCard == null)
            {
                return;
            }

            if (evtazoCard != null)
            {
                jalneLioCard = JalneLioOperations.TryGetJalneLioCard(evtazoCard);
            }

            e.Handled = true;
            this.model.Card = jalneLioCard;
            this.ClosePopup(DialogResult.OK);
        }

        private static void OnCardError(object sender, System.EventArgs e)
        {
            // Only EventArgs<object> with a non-null value produces a message, shown on the UI
            // thread through UiDispatcher.
            var eventArgs = e as EventArgs<object>;
            if (eventArgs?.Value == null)
            {
                return;
            }

            var error = eventArgs.Value.ToString();
            UiDispatcher.Execute(() => ViewManager.MessageBox.ShowError(error));
        }

        /// <summary>
        /// Returns the raw text for the current search type. A barcode is converted to EAN-8 only
        /// when a payment type is selected and the conversion succeeds; otherwise the barcode text
        /// is used unchanged. Phone search reads model.PhoneNumber rather than the numpad state,
        /// and an unknown type throws.
        /// </summary>
        private string GetNumpadNumber()
        {
            switch (this.model.UserSearchType)
            {
                case UserSearchType.Card:
                    return this.model.CardNumberNumpadState.StringValue;
                case UserSearchType.BarcodeNumpad:
                    if (JalneLioParserContext.SelectedJalneLioPaymentType != null &&
                        Ean8Utils.TryConvertToBraratroEan8(this.model.BarcodeNumpadState.StringValue, out var result))
                    {
                        return result;
                    }

                    return this.model.BarcodeNumpadState.StringValue;
                case UserSearchType.PhoneNumber:
                    return this.model.PhoneNumber;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private static bool CheckDepositPaymentByCardNumberPermission()
        {
            // Permission counts as granted when the permission prompt returns a non-null value.
            return ViewManager.MessageBox.ShowCheckPermission(Permission.CAN_DEPOSIT_PAYMENT_BY_CARD_NUMBER, false) != null;
        }

        /// <summary>
        /// Picks the numpad that receives key presses; unlike GetNumpadNumber, phone search maps to
        /// PhoneNumberNumpadState here.
        /// </summary>
        private Front.Common.Ui.CustomControls.Numpad.INumpadStateProvider GetCurrentNumpad()
        {
            switch (this.model.UserSearchType)
            {
                case UserSearchType.Card:
                    return this.model.CardNumberNumpadState;
                case UserSearchType.BarcodeNumpad:
                    return this.model.BarcodeNumpadState;
                case UserSearchType.PhoneNumber:
                    return this.model.PhoneNumberNumpadState;

                default:
                    throw new InvalidEnumArgumentException(nameof(UserSearchType), (int)this.model.UserSearchType, typeof(UserSearchType));
            }
        }

        /// <summary>
        /// The current numpad sees the key first and, if it handles it, nothing else runs. Enter
        /// starts the lookup only while the OK button is enabled; Escape closes without a lookup;
        /// other keys stay unhandled.
        /// </summary>
        public void HandleKeyPress(KeyEventArgs e)
        {
            this.GetCurrentNumpad().HandleKeyPress(e);
            if (e.Handled)
            {
                return;
            }

            switch (e.Key)
            {
                case Key.Enter:
                    if (!this.model.IsOkButtonEnabled)
                    {
                        return;
                    }

                    this.Events_JalneLioCardViewOk();
                    break;
                case Key.Escape:
                    this.ClosePopup();
                    break;
                default:
                    return;
            }

            e.Handled = true;
        }

        #endregion
    }
}
