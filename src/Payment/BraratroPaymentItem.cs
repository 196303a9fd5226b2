/*
 * A mutable payment entry read from a card: code, sum, received flag and external card data.
 */
namespace Brarovo.CashServer.PaymentSystem.jalneLio.Payment
{
    public sealed class BraratroPaymentItem
    {
        public string Code { get; set; }
        public decimal Sum { get; set; }
        public bool IsReceived { get; set; }
        public ExternalCardInformation ExternalCardInformation { get; set; }
    }
}
