/*
 * Two popup controllers drive JalneLio card setup: one activates a card with an entered code, the
 * other binds a phone number to a card number. The card number can be filled by a magnetic swipe
 * or a barcode scan. Each subscribes to shared routed Events in its constructor and removes those
 * handlers in DisposeCore. Service calls run under a progress bar. On success the popup closes and
 * a confirmation appears; a JalneLioException instead shows its message and leaves the popup open.
 */
using System;
using System.Windows;
using Brarovo.CashServer.PaymentSystem.jalneLio.Models;
using Brarovo.Front.Common.Ui.MvcFramework;
using Brarovo.Front.Controllers.Core;
using Brarovo.Front.Controllers.Core.Interfaces;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Controllers
{
	class JalneLioActivationCodeController : PopupController
	{
		private readonly JalneLioActivationCodeModel model;

		public JalneLioActivationCodeController(JalneLioActivationCodeModel model, IPopup popup)
			: base(popup)
		{
			this.model = model;

			// The handler stays attached until DisposeCore removes it; without that removal a
			// disposed controller would still react to later activation events.
			Events.ActivatePhoneAndCardByCode += Events_ActivatePhoneAndCardByCode;
		}

		protected override void DisposeCore()
		{
			base.DisposeCore();
			Events.ActivatePhoneAndCardByCode -= Events_ActivatePhoneAndCardByCode;
		}

		private void Events_ActivatePhoneAndCardByCode(object sender, RoutedEventArgs e)
		{
			// When this check fails the handler returns without calling the service or showing
			// anything.
			if (!JalneLioCommon.CheckPaymentSystem())
			{
				return;
			}

			// The code is copied into a local, so the lambda given to the progress bar sends the
			// value read at this moment.
			var activationCode = model.ActivationCode;

			var paymentType = JalneLioCommon.SelectJalneLioPaymentTypeForOperation();
			// A null payment type ends the handler silently and leaves the popup open.
			if (paymentType == null)
				return;

			try
			{
				ViewManager.ExecuteWithProgressBar(
					() => JalneLioServiceFacade.Instance.ActivateExternalId(activationCode),
					JalneLioLocalResources.ActivatingJalneLioCard);

				// The popup closes only if activation succeeds. Any JalneLioException keeps it
				// open and shows the message, and other exceptions propagate.
				ClosePopup();
				ViewManager.MessageBox.ShowOk(JalneLioLocalResources.CardWasSuccessfullyBinded, JalneLioLocalResources.JalneLio, false);
			}
			catch (JalneLioException jalneLioException)
			{
				ViewManager.MessageBox.ShowError(jalneLioException.Message);
			}
		}
	}

	sealed class JalneLioCardAndPhoneSettingsController : PopupController
	{
		private readonly JalneLioCardAndPhoneSettingsModel model;

		public JalneLioCardAndPhoneSettingsController(JalneLioCardAndPhoneSettingsModel model, IPopup popup, IInputObservable inputEvents)
			: base(popup)
		{
			// The null check runs before any subscription, so a failed construction leaves no
			// handlers attached.
			if (inputEvents == null) throw new ArgumentNullException("inputEvents");

			this.model = model;

			// The returned subscription goes to AddDisposable and ends with the controller; the
			// two Events handlers below are instead removed by hand in DisposeCore.
			AddDisposable(inputEvents.SubscribeToCardRolled(OnCardRolledEvent, "magnet", 100));

			Events.RegisterPhoneAndCardPair += Events_RegisterPhoneAndCardPair;
			Events.BarcodeReceived += Events_BarcodeReceived;
		}

		private void Events_RegisterPhoneAndCardPair(object sender, RoutedEventArgs e)
		{
			var cardNumber = model.CardNumber;
			var phoneNumber = model.PhoneNumber;

			var paymentType = JalneLioCommon.SelectJalneLioPaymentTypeForOperation();
			if (paymentType == null)
				return;

			try
			{
				ViewManager.ExecuteWithProgressBar(
					() => JalneLioServiceFacade.Instance.BindPhoneNumberAndCard(cardNumber, phoneNumber),
					JalneLioLocalResources.BindingPhoneAndCardNumber);

				// The popup closes only after the bind call returns; a JalneLioException skips
				// both this and the confirmation, keeping the entered numbers in the popup.
				ClosePopup();
				ViewManager.MessageBox.ShowOk(JalneLioLocalResources.ActivationCodeWasSent, JalneLioLocalResources.JalneLio, false);
			}
			catch (JalneLioException jalneLioException)
			{
				ViewManager.MessageBox.ShowError(jalneLioException.Message);
			}
		}

		private void OnCardRolledEvent(object sender, Brarovo.Framework.Common.CardProcessor.CardRolledEventArgs e)
		{
			// Only magnetic-card results update the model; any other card info type is ignored.
			var magnet = e.CardInfo as Front.Common.Ui.Core.CardProcessor.CardParser.MagnetCard;
			if (magnet != null)
			{
				model.CardNumber = magnet.Number;
			}
		}

		private void Events_BarcodeReceived(object sender, Framework.Common.EventArgsWithResult<Brarovo.Framework.Common.Barcodes.IBarcode, bool> e)
		{
			// A scanned barcode string replaces whatever card number was typed or swiped, and true
			// is reported back through e.Result.
			model.CardNumber = e.Value.BarcodeString;
			e.Result = true;
		}

		protected override void DisposeCore()
		{
			base.DisposeCore();
			Events.RegisterPhoneAndCardPair -= Events_RegisterPhoneAndCardPair;
			Events.BarcodeReceived -= Events_BarcodeReceived;
		}
	}
}
