/*
 * Shows a popup in which a card is obtained for an order and returns that card as the popup's
 * result. While the popup is open, the chosen non-cash payment type is published through the
 * static parser context, and it is withdrawn when the result is converted.
 */
using Brarovo.CashServer.PaymentSystem.jalneLio.Controllers;
using Brarovo.CashServer.PaymentSystem.jalneLio.Models;
using Brarovo.CashServer.PaymentSystem.jalneLio.View;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.Front.Controllers.Core.Interfaces;
using Brarovo.Front.Main.MVC.States;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.States
{
	internal sealed class JalneLioCardViewState : PopupState<JalneLioCard>
	{
		private JalneLioCardViewModel model;

		private readonly INonCashPaymentType jalneLioPaymentType;
		private readonly IBaseOrderEntity order;

		public JalneLioCardViewState(INonCashPaymentType jalneLioPaymentType, IBaseOrderEntity order)
		{
			this.jalneLioPaymentType = jalneLioPaymentType;
			this.order = order;
		}

		public override Brarovo.Front.Common.Ui.MvcFramework.View Enter(IPopup popup)
		{
			// Must be set before the controller starts handling input, so that cards read during
			// this popup are tied to this payment type.
			JalneLioParserContext.SelectedJalneLioPaymentType = jalneLioPaymentType;
			model = AddDisposable(new JalneLioCardViewModel());
			var view = GetView<JalneLioCardView>(model);
			RegisterKeyboardController(new JalneLioCardViewController(model, popup, order, InputEvents));
			return view;
		}

		protected override JalneLioCard ConvertResult(object result)
		{
			// Cleared first so the shared context does not outlive the popup, whatever the result.
			JalneLioParserContext.SelectedJalneLioPaymentType = null;
			// The model is null if Enter never ran; a cancelled or failed dialog also returns no
			// card.
			if (model == null || !IsDialogResultOk(result))
			{
				return null;
			}
			return model.Card;
		}
	}
}
