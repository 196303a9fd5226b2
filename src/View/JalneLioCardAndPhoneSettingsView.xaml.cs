/*
 * Code-behind for the card and phone settings view, whose constructor only loads the layout
 * declared in XAML.
 */
using System.Windows;
using Brarovo.Front.Common.Ui.CustomControls.Numpad;
using jalneLio.Service.Contracts.Front;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.View
{
	public partial class JalneLioCardAndPhoneSettingsView : Front.Common.Ui.MvcFramework.View
	{
		public JalneLioCardAndPhoneSettingsView()
		{
			InitializeComponent();
		}
	}
}
