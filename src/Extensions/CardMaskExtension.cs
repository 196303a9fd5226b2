namespace Brarovo.CashServer.PaymentSystem.jalneLio.Extensions
{
    using System;
    using System.Linq;
    using System.Text.RegularExpressions;

    using global::jalneLio.Service.Contracts.Front.Data;
    using global::jalneLio.Service.Contracts.Front.Data.CardMask;

    using Brarovo.Framework.Common.CardProcessor;

    /// <summary>
    /// Extension methods for CardMask.
    /// </summary>
    internal static class CardMaskExtension
    {
        /// <summary>
        /// Regex Pattern to сheck cardTrack of plastek card.
        /// </summary>
        public static readonly Regex PlastekCardTrackPattern = new Regex(@"^(\d{12}?)[»=](\d{6}?)[»=](\d{1,2}?)$", RegexOptions.Compiled);

        /// <summary>
        /// Determines if specified card track matches card mask.
        /// </summary>
        /// <param name="cardMask">The card mask.</param>
        /// <param name="cardTrack">The card track number.</param>
        /// <returns>true if the specified card track represents match to the card mask; otherwise false.</returns>
        public static bool IsMatch(this CardMask cardMask, string cardTrack)
        {
            if (cardMask == null)
            {
                throw new ArgumentNullException(nameof(cardMask));
            }

            if (cardTrack == null)
            {
                throw new ArgumentNullException(nameof(cardTrack));
            }

            switch (cardMask.MaskType)
            {
                // NOTE: If there're multiple cards from a banch (маркетинг), they may share the same mask.
                case CardMaskInfoType.Bonus:
                    return IsJalneLioCardTrack(cardTrack);

                case CardMaskInfoType.Plastek:
                    //  We will return type as plastek if card track match next pattern: (any 12 digits)(any 6 digits)[1,10]
                    return PlastekCardTrackPattern.IsMatch(cardTrack);

                case CardMaskInfoType.DiscountCard:
                case CardMaskInfoType.GiftCard:
                case CardMaskInfoType.CardBarcodeMask:
                case CardMaskInfoType.Evtazo:
                    // check for empty mask to avoid exception in 'MaskMatcher' constructor;
                    //! RMS-97634 jalnelio: вместо binary представления маски будет приходить текст маски, очищенный от escape-последовательностей
                    if (string.IsNullOrEmpty(cardMask.CardNumberMask))
                    {
                        return false;
                    }

                    // MaskMatcher is created for each call, so mask changes take effect without a
                    // restart.
                    var maskMatcher = new MaskMatcher(new[] { cardMask.CardNumberMask }, MaskMatcherCaptureKind.All);

                    return maskMatcher.GetMatches(cardTrack).Any();

                default:
                    // Any mask type not listed here is rejected with an exception rather than
                    // treated as a non-match.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Determines if the specified card track represents braratro.net card.
        /// </summary>
        /// <param name="cardTrack">The card track number.</param>
        /// <returns>true if the specified card track represents braratro.net card; otherwise false.</returns>
        private static bool IsJalneLioCardTrack(string cardTrack)
        {
            // Surrounding whitespace is ignored, and the length and prefix checks run on the
            // trimmed track.
            cardTrack = cardTrack.Trim();

            // Validate braratro.net card track

            // Card should contain exactly 16 digits
            if (cardTrack.Length != 16 || cardTrack.Any(c => !Char.IsDigit(c)) ||
                (!cardTrack.StartsWith("8641") && !cardTrack.StartsWith("7963") && !cardTrack.StartsWith("1859")))
            {
                // These checks also make the int.Parse calls below safe, since each group is four
                // digits.
                return false;
            }

            // Parse the number
            // First 4 digits
            int aa = int.Parse(cardTrack.Substring(0, 4));

            // Second 4 digits
            int bb = int.Parse(cardTrack.Substring(4, 4));

            // Third 4 digits
            int cc = int.Parse(cardTrack.Substring(8, 4));

            // Last 4 digits
            int dd = int.Parse(cardTrack.Substring(12, 4));

            // Number should pass validation algorithm
            return bb == Math.Abs(aa ^ cc ^ dd) % 10000;
        }
    }
}
