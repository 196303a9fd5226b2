// Stand-in for the host's card processing (Brarovo.Framework.Common.CardProcessor): track data, card parsers, card-rolled events.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Brarovo.CashServer.Services;

namespace Brarovo.Framework.Common.CardProcessor
{
    /// <summary>What a parser recognised on a swiped card.</summary>
    public interface ICardInfo
    {
    }

    /// <summary>The three tracks read from a magnetic card (or a scanned code).</summary>
    public sealed class MagnetTrackData
    {
        public MagnetTrackData(string track1, string track2, string track3)
        {
            Track1 = track1;
            Track2 = track2;
            Track3 = track3;
        }

        public string Track1 { get; }

        public string Track2 { get; }

        public string Track3 { get; }
    }

    /// <summary>A card parser registered in ServiceFactory.CardParsers.</summary>
    public abstract class BaseCardParser
    {
        /// <summary>The card type this parser produces; subscribers ask for cards by it.</summary>
        public abstract string CardType { get; }

        /// <summary>Returns the card, or null when the track is not this parser's.</summary>
        public abstract ICardInfo Parse(MagnetTrackData trackData);

        protected static ServiceFactory Services
        {
            get { return ServiceFactory.Instance; }
        }
    }

    /// <summary>A card was swiped and a parser recognised it.</summary>
    public class CardRolledEventArgs : EventArgs
    {
        public CardRolledEventArgs(string cardType, ICardInfo cardInfo, MagnetTrackData trackData)
        {
            CardType = cardType;
            CardInfo = cardInfo;
            TrackData = trackData;
        }

        public string CardType { get; }

        public ICardInfo CardInfo { get; }

        public MagnetTrackData TrackData { get; }

        /// <summary>Set by the handler that took the card; later handlers then do not get it.</summary>
        public bool Handled { get; set; }
    }
}

namespace Brarovo.Framework.Common.CardProcessor.Cards
{
    internal static class CardsNamespace
    {
    }
}

namespace Brarovo.Framework.Common.CardProcessor
{
    /// <summary>A parser recognised the card but cannot hand it on; the message is shown to the cashier.</summary>
    [Serializable]
    public class CardParserException : Exception
    {
        public CardParserException(string message)
            : base(message)
        {
        }
    }
}

namespace Brarovo.Framework.Common.CardProcessor
{
    public enum MaskMatcherCaptureKind
    {
        /// <summary>Every mask that matches.</summary>
        All,

        /// <summary>Only the first mask that matches.</summary>
        First
    }

    /// <summary>Matches card tracks against masks: '*' stands for any run of characters, '?' for one character, the rest is literal.</summary>
    public sealed class MaskMatcher
    {
        private readonly List<Regex> patterns;
        private readonly MaskMatcherCaptureKind captureKind;

        public MaskMatcher(IEnumerable<string> masks, MaskMatcherCaptureKind captureKind)
        {
            if (masks == null)
            {
                throw new ArgumentNullException(nameof(masks));
            }

            patterns = new List<Regex>();
            foreach (var mask in masks)
            {
                if (string.IsNullOrEmpty(mask))
                {
                    throw new ArgumentException("A card mask is empty.", nameof(masks));
                }

                var pattern = "^" + Regex.Escape(mask).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                patterns.Add(new Regex(pattern));
            }

            this.captureKind = captureKind;
        }

        /// <summary>The track once per matching mask (once at most for First); empty when none matches.</summary>
        public IEnumerable<string> GetMatches(string track)
        {
            if (track == null)
            {
                yield break;
            }

            foreach (var pattern in patterns)
            {
                if (pattern.IsMatch(track))
                {
                    yield return track;
                    if (captureKind == MaskMatcherCaptureKind.First)
                    {
                        yield break;
                    }
                }
            }
        }
    }
}
