/*
 * Code-behind for the payment system's main page. Each action button first checks the payment
 * system and then opens a popup through JalneLioViewManager. The wallet-balance button runs four
 * steps in order: payment type selection, card identification, a service query for the user's
 * wallets, and a balances popup. It stops early when a step yields nothing.
 */
using System.Windows;
using log4net;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
using Brarovo.Framework.Common;
using Brarovo.Front.Common.Ui.MvcFramework;
using Brarovo.Front.Common.Ui.UserInterface.Dialogs;
using Brarovo.Front.Common.Ui.UserInterface.Infrastructure;
using Brarovo.Front.Controllers.Core;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.View
{
	public partial class JalneLioPageView : Front.Common.Ui.MvcFramework.View
	{
		private static readonly ILog Log = LogFactory.Instance.GetLogger<JalneLioPageView>();

		public JalneLioPageView()
		{
			InitializeComponent();
		}

		private void btnBack_Click(object sender, RoutedEventArgs e)
		{
			Events.OnGoBack(this);
		}

		private void btnGetActivationCode_Click(object sender, RoutedEventArgs e)
		{
			if(!JalneLioCommon.CheckPaymentSystem())
				return;

			JalneLioViewManager.ShowCardAndPhonePopup();
		}

		private void btnActivateByCode_Click(object sender, RoutedEventArgs e)
		{
			if(!JalneLioCommon.CheckPaymentSystem())
				return;

			JalneLioViewManager.ShowActivationPopup();
		}

		private void btnReplenish_Click(object sender, RoutedEventArgs e)
		{
			if(!JalneLioCommon.CheckPaymentSystem())
				return;

			// Replenishment needs the replenish product's cooking place type; without it an error
			// is shown and no popup opens.
			if(JalneLioCommon.GetJalneLioPaymentSystem().ReplenishProduct.CookingPlaceType == null)
			{
				Controller.ViewManager.MessageBox.ShowError(JalneLioLocalResources.ReplenishmentProductCookingPlaceTypeNotSet);
				return;
			}
			var paymentType = JalneLioCommon.SelectJalneLioPaymentTypeForOperation();
			// Null means no payment type was chosen, so the operation ends without any message.
			if(paymentType == null)
				return;
			JalneLioViewManager.ShowReplenishmentPopup(paymentType);
		}

		private void btnShowWalletsBalances_OnClick(object sender, RoutedEventArgs e)
		{
			if(!JalneLioCommon.CheckPaymentSystem())
				return;

			var paymentType = JalneLioCommon.SelectJalneLioPaymentTypeForOperation();
			if(paymentType == null)
				return;

			// A null result ends the operation; otherwise its Identity supplies the external id,
			// and its id type is converted to a user search scope.
			var result = JalneLioViewManager.ShowCardPopup(paymentType, null);
			if(result == null)
				return;

			// The global:: prefix keeps the jalneLio root namespace apart from this nested
			// jalneLio namespace.
			global::jalneLio.Service.Contracts.Front.Data.UserWallet[] wallets;
			try
			{
				wallets = JalneLioServiceFacade.Instance.GetUserWallets(result.Identity.ExternalId, result.Identity.ExternalIdType.ToUserSearchScope());
			}
			catch(JalneLioException exception)
			{
				Log.Error(exception);
				ViewManager.MessageBox.ShowError(exception.Message);
				return;
			}

			// An empty wallet list gets an info message instead of an empty balances popup.
			if(wallets.Length == 0)
			{
				ViewManager.MessageBox.ShowInfo(JalneLioLocalResources.UserHasNoWallets);
				return;
			}
			
			JalneLioViewManager.ShowWalletsBalancesPopup(wallets);
		}
	}
}
