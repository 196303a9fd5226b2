/*
 * Opens the popup for virtual-card connection and phone binding settings. It creates the model and
 * a controller that also receives the state's input events, registers both through AddDisposable,
 * and returns the view built on the model.
 */
using Brarovo.CashServer.PaymentSystem.jalneLio.Controllers;
using Brarovo.CashServer.PaymentSystem.jalneLio.Models;
using Brarovo.CashServer.PaymentSystem.jalneLio.View;
using Brarovo.Front.Controllers.Core.Interfaces;
using Brarovo.Front.Main.MVC.States;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.States
{
	/// <summary>
	/// Экран параметров подключения виртуальных карт и привязки телефонов
	/// </summary>
	internal sealed class JalneLioCardAndPhoneSettingsState : PopupState
	{
		public override Brarovo.Front.Common.Ui.MvcFramework.View Enter(IPopup popup)
		{
			var model = AddDisposable(new JalneLioCardAndPhoneSettingsModel());
			AddDisposable(new JalneLioCardAndPhoneSettingsController(model, popup, InputEvents));
			return GetView<JalneLioCardAndPhoneSettingsView>(model);
		}
	}
}
