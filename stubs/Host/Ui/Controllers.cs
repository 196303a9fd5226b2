// Stand-in for the host's MVC controllers, popups and input (Brarovo.Front.Controllers.*).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Front.Common.MessageBox;
using Brarovo.Front.Common.Ui.MvcFramework;
using Brarovo.Front.Controllers.Core.Interfaces;
using log4net;

namespace Brarovo.Front.Controllers.Core
{
    /// <summary>
    /// Base of the host's controllers. The host's view manager, message box and service factory are
    /// reachable from every controller (and from classes nested in one) through static members.
    /// </summary>
    public abstract class Controller : IDisposable
    {
        private readonly List<IDisposable> disposables = new List<IDisposable>();

        public static ViewManager ViewManager
        {
            get { return ViewManager.Instance; }
        }

        public static MessageBox MessageBox
        {
            get { return ViewManager.Instance.MessageBox; }
        }

        protected static ServiceFactory Services
        {
            get { return ServiceFactory.Instance; }
        }

        protected static ILog Log
        {
            get { return LogManager.GetLogger(typeof(Controller)); }
        }

        /// <summary>The logged-in user; null when nobody is logged in.</summary>
        protected static IUser CurrentUser
        {
            get
            {
                var session = ServiceFactory.Instance.Users.ActiveSession;
                return session == null ? null : session.User;
            }
        }

        protected T AddDisposable<T>(T disposable) where T : IDisposable
        {
            disposables.Add(disposable);
            return disposable;
        }

        public void Dispose()
        {
            DisposeCore();
        }

        protected virtual void DisposeCore()
        {
            foreach (var disposable in Enumerable.Reverse(disposables))
                disposable.Dispose();
            disposables.Clear();
        }
    }

    /// <summary>A controller of a popup: it closes the popup with a result.</summary>
    public abstract class PopupController : Controller
    {
        private readonly IPopup popup;

        protected PopupController(IPopup popup)
        {
            this.popup = popup ?? throw new ArgumentNullException(nameof(popup));
        }

        protected void ClosePopup()
        {
            popup.Close(DialogResult.Cancel);
        }

        protected void ClosePopup(object result)
        {
            popup.Close(result);
        }
    }

    /// <summary>The company the front works for, as printed on card transactions.</summary>
    public sealed class FrontCorporatedProperties
    {
        public static FrontCorporatedProperties Instance { get; } = new FrontCorporatedProperties();

        private FrontCorporatedProperties()
        {
        }

        public string CompanyName { get; set; } = string.Empty;
    }

    /// <summary>Card swipes as the current screen receives them.</summary>
    public interface IInputObservable
    {
        IDisposable SubscribeToCardRolled(EventHandler<CardRolledEventArgs> handler, string cardType, int priority);

        IDisposable SubscribeToCardRolled(
            EventHandler<CardRolledEventArgs> handler,
            EventHandler<EventArgs<object>> errorHandler,
            string cardType,
            int priority);
    }

    /// <summary>The host's input: swipes come from <see cref="CardProcessor"/>.</summary>
    public sealed class InputObservable : IInputObservable
    {
        public static InputObservable Instance { get; } = new InputObservable();

        private InputObservable()
        {
        }

        public IDisposable SubscribeToCardRolled(EventHandler<CardRolledEventArgs> handler, string cardType, int priority)
        {
            return SubscribeToCardRolled(handler, null, cardType, priority);
        }

        public IDisposable SubscribeToCardRolled(
            EventHandler<CardRolledEventArgs> handler,
            EventHandler<EventArgs<object>> errorHandler,
            string cardType,
            int priority)
        {
            CardProcessor.Instance.AddCardRolledHandler(handler, errorHandler, cardType);
            return new ActionDisposable(() => CardProcessor.Instance.RemoveCardRolledHandler(handler));
        }
    }

    /// <summary>Runs an action once, when disposed.</summary>
    internal sealed class ActionDisposable : IDisposable
    {
        private Action action;

        public ActionDisposable(Action action)
        {
            this.action = action;
        }

        public void Dispose()
        {
            var toRun = action;
            action = null;
            toRun?.Invoke();
        }
    }
}

namespace Brarovo.Front.Controllers.Core.Interfaces
{
    /// <summary>An open popup; closing it hands the result to the popup state.</summary>
    public interface IPopup
    {
        void Close(object result);
    }
}

namespace Brarovo.Front.Controllers.Interfaces
{
    /// <summary>A controller that takes key presses while its view is shown.</summary>
    public interface IKeyboardController
    {
        void HandleKeyPress(KeyEventArgs e);
    }
}

namespace Brarovo.Front.Common.MVCFramework
{
    /// <summary>A controller of a page showing a view of the given type.</summary>
    public abstract class PageViewController<TView> : Brarovo.Front.Controllers.Core.Controller
        where TView : View
    {
    }
}
