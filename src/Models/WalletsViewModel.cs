namespace Brarovo.CashServer.PaymentSystem.jalneLio.Models
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Модель окна со списком кошельков гостя: заголовок, кошельки, текст кнопки выбора и кнопки закрытия.
    /// </summary>
    public sealed class WalletsViewModel
    {
        public WalletsViewModel(IEnumerable<WalletModel> wallets, string title, string closeText, string actionText)
        {
            Wallets = wallets.ToList();
            Title = title;
            CloseText = closeText;
            ActionText = actionText;
        }

        public IReadOnlyList<WalletModel> Wallets { get; }

        public string Title { get; }

        public string CloseText { get; }

        public string ActionText { get; }
    }
}
