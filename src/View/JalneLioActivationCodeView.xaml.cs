/*
 * Code-behind for the activation code view; its constructor only loads the XAML-defined layout.
 */
using System.Windows;
using Brarovo.Front.Common.Ui.CustomControls.Numpad;
using jalneLio.Service.Contracts.Front;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.View
{
	public partial class JalneLioActivationCodeView : Front.Common.Ui.MvcFramework.View
	{
		public JalneLioActivationCodeView()
		{
			InitializeComponent();
		}
	}
}
