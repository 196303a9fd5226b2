// Stand-in for the host's main controller, card processor, UI dispatcher and ticker (Brarovo.Front.Common.Ui, Brarovo.Front.Controllers, Brarovo.Framework.Common.UiDispatcher, Brarovo.Front.Common.Ui.Core).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Brarovo.CashServer.Services;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Front.Controllers;
using Brarovo.Front.Controllers.Core;

namespace Brarovo.Front.Common.Ui
{
    /// <summary>The host's main controller: server stop lock, logout timer, card processor.</summary>
    public sealed class MainControllerInstance
    {
        private int stopLocks;
        private int logoutTimerSuspensions;

        public static MainControllerInstance Instance { get; } = new MainControllerInstance();

        private MainControllerInstance()
        {
        }

        /// <summary>Set by FrontHost when the host is asked to stop.</summary>
        public bool StopRequested { get; set; }

        /// <summary>True while someone holds the server-stopping lock.</summary>
        public bool IsServerStoppingDisabled
        {
            get { return Volatile.Read(ref stopLocks) > 0; }
        }

        public bool IsLogoutTimerSuspended
        {
            get { return Volatile.Read(ref logoutTimerSuspensions) > 0; }
        }

        public CardProcessor CardProcessor
        {
            get { return CardProcessor.Instance; }
        }

        /// <summary>The server does not stop until the returned lock is disposed.</summary>
        public IDisposable DisableServerStopping()
        {
            Interlocked.Increment(ref stopLocks);
            return new ActionDisposable(() => Interlocked.Decrement(ref stopLocks));
        }

        public IDisposable SuspendLogoutTimer()
        {
            Interlocked.Increment(ref logoutTimerSuspensions);
            return new ActionDisposable(() => Interlocked.Decrement(ref logoutTimerSuspensions));
        }
    }
}

namespace Brarovo.Front.Controllers
{
    /// <summary>
    /// Hands swiped cards to the handlers registered for their card type, newest first, until one
    /// marks the swipe handled. A priority threshold (held by popups) mutes lower-priority handlers.
    /// FrontHost or a test delivers a swipe with <see cref="OnCardRolled"/> or an error with <see cref="OnCardError"/>.
    /// </summary>
    public sealed class CardProcessor
    {
        private readonly List<Subscription> subscriptions = new List<Subscription>();
        private readonly List<int> thresholds = new List<int>();

        public static CardProcessor Instance { get; } = new CardProcessor();

        private CardProcessor()
        {
        }

        public void AddCardRolledHandler(
            EventHandler<CardRolledEventArgs> handler, EventHandler<EventArgs<object>> errorHandler, string cardType)
        {
            AddCardRolledHandler(handler, errorHandler, cardType, 0);
        }

        public void AddCardRolledHandler(
            EventHandler<CardRolledEventArgs> handler,
            EventHandler<EventArgs<object>> errorHandler,
            string cardType,
            int priority)
        {
            lock (subscriptions)
                subscriptions.Add(new Subscription(handler, errorHandler, cardType, priority));
        }

        /// <summary>Removes the handler from every card type it was added for.</summary>
        public void RemoveCardRolledHandler(EventHandler<CardRolledEventArgs> handler)
        {
            lock (subscriptions)
                subscriptions.RemoveAll(s => s.Handler == handler);
        }

        /// <summary>While the holder lives, handlers with a lower priority get no swipes.</summary>
        public IDisposable CreateProcessorPriorityThresholdHolder(int priority)
        {
            lock (thresholds)
                thresholds.Add(priority);
            return new ActionDisposable(() =>
            {
                lock (thresholds)
                    thresholds.Remove(priority);
            });
        }

        /// <summary>
        /// A card was swiped: the host's card parsers (ServiceFactory.CardParsers) try it in their
        /// order; a card a parser recognises goes to the handlers of its type, and when none of
        /// them takes it the next parser tries. A parser's CardParserException ends the swipe: its
        /// message goes to the error handlers of the parser's type. Returns whether a handler took it.
        /// </summary>
        public bool Swipe(MagnetTrackData trackData)
        {
            foreach (var parser in ServiceFactory.Instance.CardParsers.Parsers.ToList())
            {
                ICardInfo card;
                try
                {
                    card = parser.Parse(trackData);
                }
                catch (CardParserException e)
                {
                    Console.WriteLine("[card] {0}: {1}", parser.CardType, e.Message);
                    OnCardError(parser.CardType, e.Message);
                    return false;
                }

                if (card == null)
                    continue;
                Console.WriteLine("[card] {0}", parser.CardType);
                if (OnCardRolled(new CardRolledEventArgs(parser.CardType, card, trackData)))
                    return true;
            }

            Console.WriteLine("[card] not taken");
            return false;
        }

        /// <summary>Delivers a parsed card; returns whether a handler took it.</summary>
        public bool OnCardRolled(CardRolledEventArgs e)
        {
            foreach (var subscription in GetActive(e.CardType))
            {
                subscription.Handler(this, e);
                if (e.Handled)
                    return true;
            }

            return false;
        }

        /// <summary>Delivers a card reading error to the error handlers of the card type.</summary>
        public void OnCardError(string cardType, object error)
        {
            foreach (var subscription in GetActive(cardType).Where(s => s.ErrorHandler != null))
                subscription.ErrorHandler(this, new EventArgs<object>(error));
        }

        private List<Subscription> GetActive(string cardType)
        {
            int threshold;
            lock (thresholds)
                threshold = thresholds.Count == 0 ? int.MinValue : thresholds.Max();
            lock (subscriptions)
            {
                return subscriptions
                    .Where(s => string.Equals(s.CardType, cardType, StringComparison.OrdinalIgnoreCase) &&
                                s.Priority >= threshold)
                    .Reverse()
                    .ToList();
            }
        }

        private sealed class Subscription
        {
            public Subscription(
                EventHandler<CardRolledEventArgs> handler,
                EventHandler<EventArgs<object>> errorHandler,
                string cardType,
                int priority)
            {
                Handler = handler;
                ErrorHandler = errorHandler;
                CardType = cardType;
                Priority = priority;
            }

            public EventHandler<CardRolledEventArgs> Handler { get; }

            public EventHandler<EventArgs<object>> ErrorHandler { get; }

            public string CardType { get; }

            public int Priority { get; }
        }
    }
}

namespace Brarovo.Framework.Common
{
    /// <summary>The host's UI dispatcher. There is no UI thread here: everything runs inline.</summary>
    public static class UiDispatcher
    {
        /// <summary>Continuations "on the UI thread" run on the default scheduler.</summary>
        public static TaskScheduler TaskScheduler
        {
            get { return TaskScheduler.Default; }
        }

        public static void Execute(Action action)
        {
            action();
        }

        public static T Execute<T>(Func<T> func)
        {
            return func();
        }

        public static void ExecuteAsync(Action action)
        {
            action();
        }

        public static void ExecuteAsync(Action action, DispatcherPriority priority)
        {
            action();
        }
    }
}

namespace Brarovo.Front.Common.Ui.Core
{
    /// <summary>Where the front keeps its files. FrontHost or a test may point it elsewhere.</summary>
    public static class HomePathHelper
    {
        private static string homePath = Path.Combine(Path.GetTempPath(), "BrarovoFront");

        public static string HomePath
        {
            get { return homePath; }
            set { homePath = value; }
        }

        public static string PluginsDataStoragePath
        {
            get { return Path.Combine(HomePath, "PluginsData"); }
        }
    }

    public sealed class TickerEventArgs : EventArgs
    {
        public TickerEventArgs(DateTime time)
        {
            Time = time;
        }

        public DateTime Time { get; }
    }

    /// <summary>The host's timer events. Nothing ticks by itself here: FrontHost or a test fires them.</summary>
    public sealed class Ticker
    {
        public static Ticker Instance { get; } = new Ticker();

        private Ticker()
        {
        }

        public event EventHandler<TickerEventArgs> FiveSecondsElapsed;

        public event EventHandler<TickerEventArgs> ThirtySecondsElapsed;

        public event EventHandler<TickerEventArgs> MinuteElapsed;

        public event EventHandler<TickerEventArgs> HourElapsed;

        public void OnFiveSecondsElapsed()
        {
            FiveSecondsElapsed?.Invoke(this, new TickerEventArgs(DateTime.Now));
        }

        public void OnThirtySecondsElapsed()
        {
            ThirtySecondsElapsed?.Invoke(this, new TickerEventArgs(DateTime.Now));
        }

        public void OnMinuteElapsed()
        {
            MinuteElapsed?.Invoke(this, new TickerEventArgs(DateTime.Now));
        }

        public void OnHourElapsed()
        {
            HourElapsed?.Invoke(this, new TickerEventArgs(DateTime.Now));
        }
    }
}
