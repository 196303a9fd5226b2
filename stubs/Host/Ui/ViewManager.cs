// Stand-in for the host's view manager, popup and screen states (Brarovo.Front.Controllers.Core, Brarovo.Front.Main.MVC.*); popups are not entered (no WPF): they print and return the queued answer.
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Deliveries;
using Brarovo.CashServer.Services.Data.LockInfo;
using Brarovo.CashServer.Services.EntityBuilders.Orders;
using Brarovo.Front.Common.MessageBox;
using Brarovo.Front.Common.Ui.MvcFramework;
using Brarovo.Front.Controllers.Core;
using Brarovo.Front.Controllers.Core.Interfaces;
using Brarovo.Front.Controllers.Interfaces;
using Brarovo.Front.Main.MVC;
using Brarovo.Front.Main.MVC.States;
using log4net;

namespace Brarovo.Front.Controllers.Core
{
    /// <summary>
    /// The host's view manager. Popups and navigation are printed; a popup's answer is the next one
    /// FrontHost or a test queued with <see cref="EnqueuePopupResult"/> (none: the popup is cancelled).
    /// </summary>
    public sealed class ViewManager
    {
        private readonly Queue<object> popupResults = new Queue<object>();
        private readonly List<KeyValuePair<string, Type>> pluginScreens = new List<KeyValuePair<string, Type>>();

        public static ViewManager Instance { get; } = new ViewManager();

        private ViewManager()
        {
        }

        public MessageBox MessageBox { get; } = new MessageBox();

        public ViewFactory ViewFactory { get; } = new ViewFactory();

        /// <summary>Plug-in screens registered for the settings page: name and state type.</summary>
        public IReadOnlyList<KeyValuePair<string, Type>> PluginScreens
        {
            get { return pluginScreens; }
        }

        /// <summary>
        /// Queues the answer of the next popup: the popup's result object (e.g. a card, a wallet, a
        /// bool, a DialogResult), or for a chooser an item or its index.
        /// </summary>
        public void EnqueuePopupResult(object result)
        {
            lock (popupResults)
                popupResults.Enqueue(result);
        }

        public void RegisterPluginScreen<TState>(string name, PluginConfigPageRequirements requirements)
            where TState : ScreenState, new()
        {
            pluginScreens.Add(new KeyValuePair<string, Type>(name, typeof(TState)));
            Console.WriteLine("[view manager] plug-in screen registered: {0} ({1})", name, typeof(TState).Name);
        }

        public void ShowPopup(PopupState state)
        {
            Show(state);
        }

        /// <summary>A queued answer of type T is the popup's answer; any other goes through the state's ConvertResult.</summary>
        public T ShowPopupWithResult<T>(PopupState<T> state)
        {
            var result = Show(state);
            if (result is T)
            {
                state.ConvertPopupResult(null);
                return (T)result;
            }

            return state.ConvertPopupResult(result);
        }

        public ChooserResult<T> ShowChooserPopup<T>(
            IEnumerable<T> items, Func<T, string> getName, string title, string help)
        {
            var list = items.ToList();
            Console.WriteLine("[popup] chooser: {0} ({1}): {2}", title, help,
                string.Join(", ", list.Select((item, i) => "[" + i + "] " + getName(item))));
            object answer;
            if (!TryDequeue(out answer))
                return new ChooserResult<T>();
            if (answer is int)
                return new ChooserResult<T>(list[(int)answer]);
            return answer is T ? new ChooserResult<T>((T)answer) : new ChooserResult<T>();
        }

        public T ExecuteWithProgressBar<T>(Func<T> func, string text, object owner = null, bool cancellable = false)
        {
            Console.WriteLine("[progress] {0}", text);
            return func();
        }

        public void ExecuteWithProgressBar(Action action, string text)
        {
            Console.WriteLine("[progress] {0}", text);
            action();
        }

        public void DisableGoBack()
        {
            Console.WriteLine("[view manager] go-back disabled");
        }

        public void NavigateToOrderEditIfPossible(Guid orderId)
        {
            Console.WriteLine("[view manager] navigate to order edit: {0}", orderId);
        }

        public void NavigateToDeliveryEdit(
            IDeliveryOrderEntity order,
            ICustomerEntity customer,
            bool isNewDelivery,
            object returnState,
            bool focusCustomer,
            object parameters)
        {
            Console.WriteLine("[view manager] navigate to delivery edit: {0}", order == null ? (object)null : order.Id);
        }

        /// <summary>The order on the cash page (the last one navigated to), null before.</summary>
        public IBaseOrderBuilder CashPageOrder { get; private set; }

        public bool TryNavigateToCashPageOrBackSafe(
            IBaseOrderBuilder order, bool closeOrderOnCancel, bool fromBill, bool silent, ILockedObjectsToken token)
        {
            Console.WriteLine("[view manager] navigate to cash page: {0}", order.Id);
            CashPageOrder = order;
            return true;
        }

        /// <summary>The view of a popup or screen, bound to its model.</summary>
        public TView GetView<TView>(object model)
            where TView : View, new()
        {
            return ViewFactory.GetView<TView>(model);
        }

        private object Show(PopupState state)
        {
            Console.WriteLine("[popup] {0}", state.GetType().Name);
            if (!state.BeforeEnter())
            {
                Console.WriteLine("[popup] {0} not shown", state.GetType().Name);
                return null;
            }

            object result;
            if (!TryDequeue(out result))
                result = null;
            Console.WriteLine("[popup] {0} result: {1}", state.GetType().Name, result ?? "(null)");
            state.ExitPopup(result);
            return result;
        }

        private bool TryDequeue(out object answer)
        {
            lock (popupResults)
            {
                if (popupResults.Count == 0)
                {
                    answer = null;
                    return false;
                }

                answer = popupResults.Dequeue();
                return true;
            }
        }
    }

    /// <summary>An answer of a chooser popup: the chosen item, or none when cancelled.</summary>
    public struct ChooserResult<T>
    {
        private readonly bool hasValue;
        private readonly T value;

        public ChooserResult(T value)
        {
            this.value = value;
            hasValue = true;
        }

        public T GetValueOrDefault()
        {
            return hasValue ? value : default(T);
        }
    }

    /// <summary>Creates views bound to a model.</summary>
    public sealed class ViewFactory
    {
        public TView GetView<TView>(object model)
            where TView : View, new()
        {
            return new TView { DataContext = model };
        }
    }
}

namespace Brarovo.Front.Main.MVC
{
    /// <summary>What the host needs before it offers a plug-in's settings page.</summary>
    [Flags]
    public enum PluginConfigPageRequirements
    {
        CashServerRequired = 1,
        ControllerWithoutView = 2
    }
}

namespace Brarovo.Front.Controllers.Extensions
{
    public static class PluginConfigPageRequirementsExtensions
    {
        /// <summary>The stand-in always has a cash server and a main controller.</summary>
        public static bool IsMatch(this PluginConfigPageRequirements requirements)
        {
            return true;
        }
    }

    /// <summary>The permissions the plug-in asks the cashier for.</summary>
    public enum Permission
    {
        CAN_DEPOSIT_PAYMENT_BY_CARD_NUMBER,
        PAYMENT_SYSTEM_ADMINISTRATION
    }
}

namespace Brarovo.Front.Main.MVC.States
{
    /// <summary>
    /// A popup's state: it builds the popup's model, controller and view in Enter. The stand-in's
    /// ViewManager does not call Enter (no WPF); it runs BeforeEnter and hands the queued result to Exit.
    /// </summary>
    public abstract class PopupState
    {
        private readonly List<IDisposable> disposables = new List<IDisposable>();

        protected static ViewManager ViewState
        {
            get { return ViewManager.Instance; }
        }

        protected static ILog Log
        {
            get { return LogManager.GetLogger(typeof(PopupState)); }
        }

        protected IInputObservable InputEvents
        {
            get { return InputObservable.Instance; }
        }

        public virtual bool BeforeEnter()
        {
            return true;
        }

        public abstract View Enter(IPopup popup);

        protected virtual void Exit(object result)
        {
        }

        protected T AddDisposable<T>(T disposable)
            where T : IDisposable
        {
            disposables.Add(disposable);
            return disposable;
        }

        protected TView GetView<TView>(object model)
            where TView : View, new()
        {
            return ViewState.GetView<TView>(model);
        }

        protected void RegisterKeyboardController(IKeyboardController controller)
        {
            var disposable = controller as IDisposable;
            if (disposable != null)
                AddDisposable(disposable);
        }

        protected static bool IsDialogResultOk(object result)
        {
            return result is DialogResult && (DialogResult)result == DialogResult.OK;
        }

        internal void ExitPopup(object result)
        {
            Exit(result);
            foreach (var disposable in Enumerable.Reverse(disposables))
                disposable.Dispose();
            disposables.Clear();
        }
    }

    /// <summary>A popup's state that turns the popup's close result into a typed answer.</summary>
    public abstract class PopupState<T> : PopupState
    {
        protected abstract T ConvertResult(object result);

        internal T ConvertPopupResult(object result)
        {
            return ConvertResult(result);
        }
    }

    public interface IScreenState
    {
    }

    /// <summary>A full-screen state (e.g. a plug-in's settings page).</summary>
    public abstract class ScreenState : IScreenState
    {
        protected ScreenState(IScreenState parentState)
        {
        }

        public View View { get; protected set; }

        protected static ViewManager ViewState
        {
            get { return ViewManager.Instance; }
        }

        protected virtual bool BeforeEnterOverride(IScreenState oldState, bool navigatingBackward)
        {
            return true;
        }

        public abstract void Enter();
    }
}
