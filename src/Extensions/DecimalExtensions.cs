namespace Brarovo.CashServer.PaymentSystem.jalneLio.Extensions
{
    using System;

    using Brarovo.Framework.Common.Currency;

    /// <summary>
    /// <para>Extension methods for decimal types.</para>
    /// <para>To be used in specific mocks.</para>
    /// </summary>
    internal static class DecimalExtensions
    {
        /// <summary>
        /// Normalizes number to fill up the curency mask.
        /// </summary>
        /// <param name="sum">Sum to normalize.</param>
        /// <returns>Normalized sum in accordance to the curency mask.</returns>
        public static decimal NormalizeSumForJalneLio(this decimal sum)
        {
            // RMS-65126: Копейки обрезаются
            var roundedSum = Math.Round(Math.Floor(sum * 100) / 100, 2);

            // The currency-specific rounding may go up. When it does, one unit is taken off and
            // the result is kept at zero or above, so the sum sent is never more than the floored
            // sum.
            var normalizedSum = CurrencyHelper.CurrencySpecificMoneyRound(roundedSum, false);

            // For example, if 12.34 rounds up to 13, the method returns 12.
            return normalizedSum > roundedSum ? Math.Max(normalizedSum - 1, 0) : normalizedSum;
        }
    }
}
