/*
 * Shows a wallet picker popup and closes it with the chosen wallet as its result. The handler is
 * subscribed in the constructor and unsubscribed in DisposeCore.
 */
using System.Windows;
using Brarovo.CashServer.PaymentSystem.jalneLio.Models;
using Brarovo.Front.Common.Ui.MvcFramework;
using Brarovo.Front.Controllers.Core;
using Brarovo.Front.Controllers.Core.Interfaces;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Controllers
{
    internal sealed class WalletsController : PopupController
    {
        public WalletsController(IPopup control)
            : base(control)
        {
            Events.WalletItemChoose += Events_WalletItemChoose;
        }

        private void Events_WalletItemChoose(object sender, RoutedEventArgs e)
        {
            // The event source must be a Button whose DataContext is a WalletModel; otherwise the
            // casts throw.
            var model = (WalletModel) ((System.Windows.Controls.Button) e.Source).DataContext;
            ClosePopup(model);
        }

        protected override void DisposeCore()
        {
            base.DisposeCore();
            Events.WalletItemChoose -= Events_WalletItemChoose;
        }
    }
}
