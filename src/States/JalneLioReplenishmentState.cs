/*
 * Opens the card top-up popup and publishes its payment type through the static parser context for
 * as long as the popup is open. Enter sets the context, and Exit clears it whatever the popup's
 * outcome.
 */
using System;
using Brarovo.CashServer.PaymentSystem.jalneLio.Controllers;
using Brarovo.CashServer.PaymentSystem.jalneLio.Models;
using Brarovo.CashServer.PaymentSystem.jalneLio.View;
using Brarovo.CashServer.Services.Data;
using Brarovo.Front.Controllers.Core.Interfaces;
using Brarovo.Front.Main.MVC.States;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.States
{
	/// <summary>
	/// Экран пополнения карты
	/// </summary>
	internal sealed class JalneLioReplenishmentState : PopupState
	{
		private readonly INonCashPaymentType jalneLioPaymentType;

		public JalneLioReplenishmentState(INonCashPaymentType jalneLioPaymentType)
		{
			// The payment type is required here, because Enter copies it into the shared context.
			if (jalneLioPaymentType == null) throw new ArgumentNullException("jalneLioPaymentType");
			this.jalneLioPaymentType = jalneLioPaymentType;
		}

		public override Brarovo.Front.Common.Ui.MvcFramework.View Enter(IPopup popup)
		{
			JalneLioParserContext.SelectedJalneLioPaymentType = jalneLioPaymentType;
			var model = AddDisposable(new JalneLioReplenishmentModel());
			AddDisposable(new JalneLioReplenishmentController(model, popup, InputEvents));
			return GetView<JalneLioReplenishmentView>(model);
		}

		protected override void Exit(object result)
		{
			// Resetting here keeps a later card read from being tied to this top-up after the
			// popup closes.
			JalneLioParserContext.SelectedJalneLioPaymentType = null;
		}
	}
}
