/*
 * Holds a discount's name, kind, amount and percentage as plain settable values; ToString writes
 * all four on one line.
 */
using Brarovo.CashServer.PaymentSystem.jalneLio.Discounts;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    public sealed class JalneLioDiscountInfo
    {
        public decimal Percent { get; set; }

        public decimal Sum { get; set; }

        public string Name { get; set; }

        public DiscountKind Kind { get; set; }

        public override string ToString()
        {
            return $"Name: {Name}, Kind: {Kind}, Sum: {Sum}, Percent{Percent}";
        }
    }
}
