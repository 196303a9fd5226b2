/*
 * Opens the promo-code activation popup by creating its model, connecting a controller to that
 * model and the popup, and returning the matching view. Both the model and the controller are
 * registered through AddDisposable, which ties their lifetime to this state.
 */
using jalneLio.Service.Contracts.Front.Data.PromoActions;
using Brarovo.CashServer.PaymentSystem.jalneLio.Controllers;
using Brarovo.CashServer.PaymentSystem.jalneLio.Models;
using Brarovo.CashServer.PaymentSystem.jalneLio.View;
using Brarovo.Front.Controllers.Core.Interfaces;
using Brarovo.Front.Main.MVC.States;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.States
{
	/// <summary>
	/// Состояние экрана для активации кода промоакции
	/// </summary>
	internal sealed class JalneLioActivationCodeState : PopupState
	{
		public override Brarovo.Front.Common.Ui.MvcFramework.View Enter(IPopup popup)
		{
			var model = AddDisposable(new JalneLioActivationCodeModel());
			AddDisposable(new JalneLioActivationCodeController(model, popup));
			return GetView<JalneLioActivationCodeView>(model);
		}
	}
}
