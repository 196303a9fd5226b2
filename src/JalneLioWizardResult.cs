/*
 * Immutable outcome of a completed jalneLio wizard run. The card is required. Free products are
 * reduced to their product entities. The discount dictionary, which may be null, is kept as given,
 * and TotalDiscount sums it on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface;
using Brarovo.CashServer.Services.Data.Discounts;
using Brarovo.Framework.Attributes.JetBrains;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    /// <summary>
    /// Мастер jalneLio для заказа отработал успешно
    /// </summary>
    [PublicAPI]
    public sealed class JalneLioWizardResult : IJalneLioWizardResult
    {
        public JalneLioCard Card { get; }

        public IList<Brarovo.CashServer.Services.Data.IProduct> FreeProducts { get; }

        public decimal TotalDiscount
        {
            get
            {
                // A null dictionary gives zero. Entries with discounts of 10 and 5.5 give 15.5,
                // worked out again on every read.
                var values = DiscountSums?.Values;
                if (values == null)
                    return 0;
                return values.Sum(x => x.DiscountSum);
            }
        }

        public Dictionary<Guid, DiscountSumAndAmount> DiscountSums { get; }

        // Сумма оплаты картой минус скидка
        public decimal PaymentSum { get; }

        public JalneLioWizardResult(JalneLioCard card, IEnumerable<IJalneLioFreeProductModel> freeProducts,
            Dictionary<Guid, DiscountSumAndAmount> discountSums, decimal paymentSum)
        {
            if (card == null)
                throw new ArgumentNullException(nameof(card));
            if (freeProducts == null)
                throw new ArgumentNullException(nameof(freeProducts));
            Card = card;
            // The products are copied into a read-only list here, so later changes to the source
            // sequence do not affect the result.
            FreeProducts = freeProducts.Select(p => p.Product).ToList().AsReadOnly();
            // Stored by reference and not checked for null; TotalDiscount handles the null case.
            DiscountSums = discountSums;
            PaymentSum = paymentSum;
        }
    }
}
