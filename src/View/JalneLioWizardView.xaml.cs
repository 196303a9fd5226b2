/*
 * Code-behind for the sealed wizard view; its constructor only loads the layout defined in XAML.
 */
using System.Windows;
using Brarovo.Front.Common.Ui;
using Brarovo.Front.Common.Ui.CustomControls.Numpad;
using jalneLio.Service.Contracts.Front;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.View
{
	public sealed partial class JalneLioWizardView : Front.Common.Ui.MvcFramework.View
	{
		public JalneLioWizardView()
		{
			InitializeComponent();
		}
	}
}
