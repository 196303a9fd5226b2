using System.Windows;
using Brarovo.Front.Common.Ui.CustomControls.Numpad;
using jalneLio.Service.Contracts.Front;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.View
{
	public partial class JalneLioReplenishmentView : Front.Common.Ui.MvcFramework.View
	{
		/// <summary>
		/// OK click raises OnReplenishJalneLioCard, handled outside this class.
		/// </summary>
		public JalneLioReplenishmentView()
		{
			InitializeComponent();
		}
	}
}
