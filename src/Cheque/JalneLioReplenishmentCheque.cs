/*
 * Prints the receipt for a jalneLio card top-up, showing the base header, a single line with the
 * top-up sum, and the base footer.
 */
using System.Collections.Generic;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.Framework.Common.Currency;
using Brarovo.Framework.Common.Print.Tags.Xml;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Cheque
{
    internal sealed class JalneLioReplenishmentCheque : JalneLioBaseCheque
    {
        private readonly decimal sum;

        public JalneLioReplenishmentCheque() { }

        public JalneLioReplenishmentCheque(IBaseOrder order, string cardExternalId, decimal sum)
            : base(order, cardExternalId, null)
        {
            this.sum = sum;
        }

        protected override string Title { get { return CommonLocalResources.CardReplenishment; } }

        protected override IEnumerable<object> GetBody()
        {
            yield return new Pair(ChequeLocalResources.ProductSum, CurrencyHelper.MoneyToStringForPrint(sum));
        }
    }
}
