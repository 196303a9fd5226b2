/*
 * Code-behind for the wallets view; the constructor only loads the layout defined in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.View
{
	public partial class WalletsView : Brarovo.Front.Common.Ui.MvcFramework.View
	{
		public WalletsView()
		{
			this.InitializeComponent();
		}
	}
}
