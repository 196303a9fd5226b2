/*
 * Holds the card identity and wallet for a replenishment order item, plus the operation id that
 * the server returns once the replenishment succeeds.
 */
using System;
using Brarovo.CashServer.Services.Data.Orders;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.OrderItems
{
    internal sealed class JalneLioReplenishmentData : IServiceOrderItemData
    {
        private readonly JalneLioCardIdentity jalneLioCardIdentity;
        private readonly Guid walletId;

        /// <summary>
        /// Leaves the card identity null; only the public constructor rejects a null identity.
        /// </summary>
        private JalneLioReplenishmentData() { }
        public JalneLioReplenishmentData(Guid walletId, JalneLioCardIdentity jalneLioCardIdentity)
        {
            if (jalneLioCardIdentity == null) throw new ArgumentNullException(nameof(jalneLioCardIdentity));

            this.jalneLioCardIdentity = jalneLioCardIdentity;
            this.walletId = walletId;
        }

        public JalneLioCardIdentity JalneLioCardIdentity => jalneLioCardIdentity;

        public Guid WalletId => walletId;

        public Guid OperationId { get; set; }

        public IServiceOrderItemData Clone()
        {
            // The copy shares the same card identity instance and carries over OperationId.
            return new JalneLioReplenishmentData(WalletId, JalneLioCardIdentity) { OperationId = OperationId };
        }
    }
}
