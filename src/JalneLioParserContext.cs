/*
 * Holds the selected JalneLio non-cash payment type in a static property.
 */
using Brarovo.CashServer.Services.Data;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    internal static class JalneLioParserContext
    {
        public static INonCashPaymentType SelectedJalneLioPaymentType { get; set; }
    }
}
