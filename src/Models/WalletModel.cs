namespace Brarovo.CashServer.PaymentSystem.jalneLio.Models
{
    using System;

    /// <summary>
    /// Кошелёк гостя в списке кошельков: идентификатор, название и баланс.
    /// </summary>
    public sealed class WalletModel
    {
        public Guid Id { get; set; }

        public decimal Balance { get; set; }

        public string Name { get; set; }
    }
}
