/*
 * Code-behind for the card view; the only code here is the constructor, which calls
 * InitializeComponent to load the accompanying XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using Brarovo.Front.Common.Ui.CustomControls.Numpad;
using Brarovo.Front.Common.Ui.MvcFramework;
using jalneLio.Service.Contracts.Front;
using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.View
{
	public partial class JalneLioCardView : Front.Common.Ui.MvcFramework.View
	{
		public JalneLioCardView()
		{
			InitializeComponent();
		}
	}
}
