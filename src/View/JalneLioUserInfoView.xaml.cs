/*
 * Code-behind for the user info view, loading only its XAML layout.
 */
namespace Brarovo.CashServer.PaymentSystem.jalneLio.View
{
	public partial class JalneLioUserInfoView : Front.Common.Ui.MvcFramework.View
	{
		public JalneLioUserInfoView()
		{
			InitializeComponent();
		}
	}
}
