/*
 * Guards entry to the plugin settings screen and then shows its page view. Entry requires three
 * things: the plugin-page requirements must match, the payment system check must pass, and the
 * operator must be granted payment-system administration.
 */
using Brarovo.CashServer.PaymentSystem.jalneLio.View;
using Brarovo.CashServer.Services.Data.LockInfo;
using Brarovo.Data;
using Brarovo.Front.Controllers;
using Brarovo.Front.Controllers.Extensions;
using Brarovo.Front.Main.MVC;
using Brarovo.Front.Main.MVC.States;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.States
{
	/// <summary>
	/// Состояние экрана конфигурирования параметров плагина
	/// </summary>
	internal sealed class JalneLioConfigPageState : ScreenState
	{
		public const PluginConfigPageRequirements Requirements = PluginConfigPageRequirements.ControllerWithoutView;

		protected override bool BeforeEnterOverride(IScreenState oldState, bool navigatingBackward)
		{
			// The && order matters: the permission prompt appears only after both cheaper checks
			// succeed, and a null answer means permission was refused.
			return Requirements.IsMatch() &&
				   JalneLioCommon.CheckPaymentSystem() &&
				   ViewState.MessageBox.ShowCheckPermission(Permission.PAYMENT_SYSTEM_ADMINISTRATION) != null;
		}

		public override void Enter()
		{
			// The page view is created without a model.
			View = ViewState.ViewFactory.GetView<JalneLioPageView>(null);
		}

		/// <summary>
		/// Конструктор состояния экрана настроек плагина
		/// </summary>
		public JalneLioConfigPageState() : base(null)
		{
		}
	}
}
