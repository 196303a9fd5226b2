/*
 * Popup state that shows the wallets view for a given model and returns the chosen WalletModel, or
 * null.
 */
using System;
using Brarovo.CashServer.PaymentSystem.jalneLio.Controllers;
using Brarovo.CashServer.PaymentSystem.jalneLio.Models;
using Brarovo.CashServer.PaymentSystem.jalneLio.View;
using Brarovo.Front.Common.MessageBox;
using Brarovo.Front.Controllers.Core.Interfaces;
using Brarovo.Front.Main.MVC.States;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.States
{
    internal sealed class WalletsViewState : PopupState<WalletModel>
    {
        private readonly WalletsViewModel model;

        public WalletsViewState(WalletsViewModel walletsViewModel)
        {
            if (walletsViewModel == null)
            {
                throw new ArgumentNullException(nameof(walletsViewModel));
            }

            model = walletsViewModel;
        }

        public override Brarovo.Front.Common.Ui.MvcFramework.View Enter(IPopup popup)
        {
            // The controller is disposed together with the state.
            AddDisposable(new WalletsController(popup));
            return ViewState.GetView<WalletsView>(model);
        }

        protected override WalletModel ConvertResult(object result)
        {
            // A null result or any DialogResult gives null; any other result is cast, which throws
            // if it is not a WalletModel.
            if (result == null || result is DialogResult) return null;
            return (WalletModel)result;
        }
    }
}
