/*
 * Prints the receipt for a write-off from a jalneLio card. The base cheque's header and footer
 * wrap a single line with the written-off sum, formatted for print, and the receipt goes to the
 * given register or to the default one when that register is null.
 */
using System.Collections.Generic;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.Framework.Common.Currency;
using Brarovo.Framework.Common.Print.Tags.Xml;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Cheque
{
    internal class JalneLioPaymentCheque : JalneLioBaseCheque
    {
        private readonly decimal sum;

        public JalneLioPaymentCheque() { }

        public JalneLioPaymentCheque(IBaseOrder order, string cardExternalId, decimal sum, ICashRegister register)
            : base(order, cardExternalId, register)
        {
            this.sum = sum;
        }

        protected override string Title { get { return CommonLocalResources.CardWriteoff; } }

        protected override IEnumerable<object> GetBody()
        {
            yield return new Pair(ChequeLocalResources.ProductSum, CurrencyHelper.MoneyToStringForPrint(sum));
        }
    }
}
