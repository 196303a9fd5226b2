/*
 * Converts this payment system's payment items to and from transferable additional data: the guest
 * card identity, the card number or barcode, and either one discount sum or per-key discount sums.
 * A static table maps the local card identifier kinds to the service contract's kinds in both
 * directions. Payments are reported as card transactions, and returns without an order are
 * refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.CashServer.PaymentSystem.jalneLio.Payment;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Discounts;
using Brarovo.CashServer.Services.Data.Payment;
using Brarovo.Data;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    internal sealed class JalneLioPaymentType : IExternalNonCashPaymentType
    {
        #region Mapping

        /// <summary>
        /// The map is looked up by key when creating items and searched by value when extracting
        /// data. A kind missing here throws KeyNotFoundException on creation and
        /// InvalidOperationException from First on extraction.
        /// </summary>
        private static readonly Dictionary<JalneLioExternalIdType, global::jalneLio.Service.Contracts.Front.Data.JalneLioExternalIdType> ExternalIdTypeMapping = new Dictionary<JalneLioExternalIdType, global::jalneLio.Service.Contracts.Front.Data.JalneLioExternalIdType>()
        {
            {JalneLioExternalIdType.Card, global::jalneLio.Service.Contracts.Front.Data.JalneLioExternalIdType.Card},
            {JalneLioExternalIdType.Wallet, global::jalneLio.Service.Contracts.Front.Data.JalneLioExternalIdType.Wallet},
            {JalneLioExternalIdType.PhoneNumber, global::jalneLio.Service.Contracts.Front.Data.JalneLioExternalIdType.PhoneNumber},
            {JalneLioExternalIdType.CellPhone, global::jalneLio.Service.Contracts.Front.Data.JalneLioExternalIdType.CellPhone}
        };
        
        #endregion

        #region IExternalNonCashPaymentType Members

        public TransactionType TransactionType
        {
            get
            {
                // Fixed for every item of this type, whatever its card or discount data.
                return TransactionType.CARD;
            }
        }

        public IPaymentItem CreatePaymentItem(Guid id, INonCashPaymentType basePaymentType)
        {
            // Builds an item with no card identity, barcode or discount. GetAdditionalData returns
            // null for such an item.
            return new JalneLioPaymentItem(id, basePaymentType, 0, null, null, null, null, null);
        }

        public IPaymentItem CreatePaymentItem(Guid id, INonCashPaymentType basePaymentType, IExternalPaymentItemAdditionalData additionalData)
        {
            if (additionalData == null)
                throw new ArgumentNullException(nameof(additionalData));

            // Only data produced by this type is accepted; any other implementation fails this
            // cast with InvalidCastException.
            var data = (JalneLioPaymentItemAdditionalData)additionalData;
            var externalIdType = ExternalIdTypeMapping[data.CardExternalIdType];
            var card = new JalneLioCardIdentity(data.CardExternalId, externalIdType);

            // A single DiscountSum wins. DiscountSums is passed only when DiscountSum is null, and
            // may itself be null.
            return data.DiscountSum.HasValue
                ? new JalneLioPaymentItem(id, basePaymentType, 0, card, data.CardNumberOrBarcode, data.DiscountSum.Value, null, null)
                : new JalneLioPaymentItem(id, basePaymentType, 0, card, data.CardNumberOrBarcode, data.DiscountSums, null, null);
        }

        /// <summary>
        /// Get data from PaymentItem of current payment type, which can be transfered. 
        /// </summary>
        /// <param name="paymentItem">Current payment item.</param>
        public IExternalPaymentItemAdditionalData GetAdditionalData(IPaymentItem paymentItem)
        {
            var data = (JalneLioPaymentItem)paymentItem;
            // Without a card identity there is nothing to transfer, so callers must handle a null
            // result.
            if (data.JalneLioCardIdentity == null)
            {
                return null;
            }

            return new JalneLioPaymentItemAdditionalData
            {
                CardNumberOrBarcode = data.CardNumberOrBarcode,
                CardExternalId = data.JalneLioCardIdentity.ExternalId,
                CardExternalIdType = ExternalIdTypeMapping.First(p => p.Value == data.JalneLioCardIdentity.ExternalIdType).Key,
                DiscountSum = data.Discount,
                DiscountSums = data.DiscountSums?.ToDictionary(x => x.Key, x => x.Value)
            };
        }

        public bool CanProcessReturnWithoutOrder()
        {
            // Callers should check this before calling ProcessReturnWithoutOrder, which always
            // throws NotSupportedException.
            return false;
        }

        public void ProcessReturnWithoutOrder(INonCashPaymentType basePaymentType, decimal sum, ICashRegister cashRegister, IUser cashier, Action<string> changeProgressBarMessage)
        {
            throw new NotSupportedException();
        }
        #endregion

        /// <summary>
        /// Виды идентификатора карты, передаваемые вместе с платежом.
        /// </summary>
        internal enum JalneLioExternalIdType
        {
            Card,
            Wallet,
            PhoneNumber,
            CellPhone
        }

        /// <summary>
        /// Данные платежа, переносимые вместе с ним: карта гостя и скидка.
        /// </summary>
        internal sealed class JalneLioPaymentItemAdditionalData : IExternalPaymentItemAdditionalData
        {
            public string CardNumberOrBarcode { get; set; }

            public string CardExternalId { get; set; }

            public JalneLioExternalIdType CardExternalIdType { get; set; }

            /// <summary>
            /// When set, this overrides DiscountSums in CreatePaymentItem.
            /// </summary>
            public decimal? DiscountSum { get; set; }

            public Dictionary<Guid, DiscountSumAndAmount> DiscountSums { get; set; }
        }
    }
}
