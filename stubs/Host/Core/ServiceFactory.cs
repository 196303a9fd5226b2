// Stand-in for the host's service factory and its registries (Brarovo.CashServer.Services): in memory, printing what the host would show.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Session.Login;
using Brarovo.Framework.Common.CardProcessor;

namespace Brarovo.CashServer.Services
{
    /// <summary>The host's services; one instance per process.</summary>
    public sealed class ServiceFactory
    {
        public static ServiceFactory Instance { get; set; } = new ServiceFactory();

        public PaymentActionsRegistry PaymentActions { get; } = new PaymentActionsRegistry();

        public CardParsersRegistry CardParsers { get; } = new CardParsersRegistry();

        /// <summary>Entities of the front: orders, deliveries.</summary>
        public EntitiesRegistry FrontEntities { get; } = new EntitiesRegistry();

        /// <summary>Entities sent by the server: payment types, payment systems, products, settings.</summary>
        public EntitiesRegistry ServerEntities { get; } = new EntitiesRegistry();

        public MessagesService Messages { get; } = new MessagesService();

        public StatusBarService StatusBar { get; } = new StatusBarService();

        public CashServerService CashServer { get; } = new CashServerService();

        public UsersService Users { get; } = new UsersService();

        public ConfigService Config { get; } = new ConfigService();

        public UserInteractionService UserInteraction { get; } = new UserInteractionService();

        public LicenseService License { get; } = new LicenseService();

        public MainCashService MainCash { get; } = new MainCashService();

        public LocalDevicesService LocalDevices { get; } = new LocalDevicesService();

        public OrdersService Orders { get; } = new OrdersService();

        public DiscountsService Discounts { get; } = new DiscountsService();

        public PriceListService PriceList { get; } = new PriceListService();

        public PaymentService Payment { get; } = new PaymentService();

        public ProductsService Products { get; } = new ProductsService();
    }

    /// <summary>Payment actions and service-order-item processors registered by plug-ins.</summary>
    public sealed class PaymentActionsRegistry
    {
        private readonly List<BasePaymentAction> actions = new List<BasePaymentAction>();
        private readonly Dictionary<Type, Func<object>> processors = new Dictionary<Type, Func<object>>();

        public IReadOnlyList<BasePaymentAction> Actions
        {
            get { return actions; }
        }

        public void RegisterPaymentAction(BasePaymentAction action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            actions.Add(action);
        }

        /// <summary>Items whose data is of type TData are processed by a new TProcessor.</summary>
        public void RegisterServiceOrderItemProcessor<TData, TProcessor>()
            where TProcessor : new()
        {
            processors[typeof(TData)] = () => new TProcessor();
        }

        /// <summary>A new processor for the item data type, or null when none is registered.</summary>
        public object CreateServiceOrderItemProcessor(Type dataType)
        {
            Func<object> create;
            return processors.TryGetValue(dataType, out create) ? create() : null;
        }
    }

    /// <summary>Card parsers: a swiped track goes through them in order until one recognises it.</summary>
    public sealed class CardParsersRegistry
    {
        private readonly List<BaseCardParser> parsers = new List<BaseCardParser>();

        public IReadOnlyList<BaseCardParser> Parsers
        {
            get { return parsers; }
        }

        /// <param name="parser">The parser.</param>
        /// <param name="first">True puts the parser before those already registered.</param>
        public void AddParser(BaseCardParser parser, bool first = false)
        {
            if (parser == null)
            {
                throw new ArgumentNullException(nameof(parser));
            }

            if (first)
            {
                parsers.Insert(0, parser);
            }
            else
            {
                parsers.Add(parser);
            }
        }
    }

    public enum EntityEventType
    {
        Add,
        Update,
        Remove
    }

    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(EntityEventType eventType, T entity)
        {
            EventType = eventType;
            Entity = entity;
        }

        public EntityEventType EventType { get; }

        public T Entity { get; }
    }

    /// <summary>Entity types known to the host by full name; an entity store keyed by id.</summary>
    public class EntitiesRegistryBase
    {
        private static readonly ConcurrentDictionary<string, Type> TypesByFullName = new ConcurrentDictionary<string, Type>();

        private readonly object sync = new object();
        private readonly Dictionary<Guid, object> entities = new Dictionary<Guid, object>();
        private readonly Subject<EntityChangedEventArgs<object>> changes = new Subject<EntityChangedEventArgs<object>>();

        public static void AddTypeWithFullName<T>()
        {
            TypesByFullName[typeof(T).FullName] = typeof(T);
        }

        public static Type FindTypeByFullName(string fullName)
        {
            Type type;
            return TypesByFullName.TryGetValue(fullName, out type) ? type : null;
        }

        public void AddOrUpdate(Guid id, object entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            bool existed;
            lock (sync)
            {
                existed = entities.ContainsKey(id);
                entities[id] = entity;
            }

            changes.OnNext(new EntityChangedEventArgs<object>(existed ? EntityEventType.Update : EntityEventType.Add, entity));
        }

        public void Remove(Guid id)
        {
            object entity;
            lock (sync)
            {
                if (!entities.TryGetValue(id, out entity))
                {
                    return;
                }

                entities.Remove(id);
            }

            changes.OnNext(new EntityChangedEventArgs<object>(EntityEventType.Remove, entity));
        }

        public T Get<T>(Guid id)
            where T : class
        {
            var entity = TryGet<T>(id);
            if (entity == null)
            {
                throw new KeyNotFoundException(string.Format("Entity {0} of type {1} not found.", id, typeof(T).Name));
            }

            return entity;
        }

        public T TryGet<T>(Guid id)
            where T : class
        {
            object entity;
            lock (sync)
            {
                entities.TryGetValue(id, out entity);
            }

            return entity as T;
        }

        public IReadOnlyList<T> GetAllNotDeleted<T>(Func<T, bool> filter = null)
        {
            lock (sync)
            {
                return entities.Values.OfType<T>().Where(e => filter == null || filter(e)).ToList();
            }
        }

        public IObservable<EntityChangedEventArgs<T>> GetObserverableFor<T>()
        {
            return changes
                .Where(e => e.Entity is T)
                .Select(e => new EntityChangedEventArgs<T>(e.EventType, (T)e.Entity));
        }
    }

    public sealed class EntitiesRegistry : EntitiesRegistryBase
    {
    }

    /// <summary>Types the host's object converter may create from cash server data.</summary>
    public static class ObjectConverter
    {
        private static readonly ConcurrentDictionary<Type, bool> CashServerTypes = new ConcurrentDictionary<Type, bool>();

        public static void PutCashServerType<T>()
        {
            CashServerTypes[typeof(T)] = true;
        }

        public static bool IsCashServerType(Type type)
        {
            return CashServerTypes.ContainsKey(type);
        }

        /// <summary>
        /// Creates the registered cash server type that is assignable from the server's data object
        /// (<see cref="Brarovo.CashServer.Data.IRmsAssignable{TSource}"/>) and fills it from that object.
        /// </summary>
        public static object ConvertFromServerData(object source)
        {
            var assignable = typeof(Brarovo.CashServer.Data.IRmsAssignable<>).MakeGenericType(source.GetType());
            var type = CashServerTypes.Keys.Single(t => assignable.IsAssignableFrom(t));
            var entity = Activator.CreateInstance(type, true);
            assignable.GetMethod("ConvertFrom").Invoke(entity, new[] { source, null });
            return entity;
        }
    }

    /// <summary>Messages shown at the top of the front's screen; each is printed and kept.</summary>
    public sealed class MessagesService
    {
        private readonly List<string> shown = new List<string>();

        public IReadOnlyList<string> Shown
        {
            get { lock (shown) { return shown.ToList(); } }
        }

        public void AddErrorMessage(string message, string source, TimeSpan? showTime = null, bool requiresConfirmation = false)
        {
            Show("error", message, source);
        }

        public void AddWarningMessage(string message, string source, TimeSpan? showTime = null)
        {
            Show("warning", message, source);
        }

        private void Show(string kind, string message, string source)
        {
            var line = string.Format("[message {0} {1}] {2}", kind, source, message);
            lock (shown)
            {
                shown.Add(line);
            }

            Console.WriteLine(line);
        }
    }

    public interface IStatusBarItem : IDisposable
    {
        void ChangeStatus(string text, bool hasProblem);
    }

    /// <summary>The front's status bar; each change is printed.</summary>
    public sealed class StatusBarService
    {
        private readonly List<StatusBarItem> items = new List<StatusBarItem>();

        public IReadOnlyList<StatusBarItem> Items
        {
            get { lock (items) { return items.ToList(); } }
        }

        public IStatusBarItem RegisterStatusBar(int order, double width)
        {
            var item = new StatusBarItem(this);
            lock (items)
            {
                items.Add(item);
            }

            return item;
        }

        private void Unregister(StatusBarItem item)
        {
            lock (items)
            {
                items.Remove(item);
            }

            Console.WriteLine("[status bar] (removed)");
        }

        public sealed class StatusBarItem : IStatusBarItem
        {
            private readonly StatusBarService owner;

            public StatusBarItem(StatusBarService owner)
            {
                this.owner = owner;
            }

            public string Text { get; private set; }

            public bool HasProblem { get; private set; }

            public void ChangeStatus(string text, bool hasProblem)
            {
                Text = text;
                HasProblem = hasProblem;
                Console.WriteLine("[status bar] " + text + (hasProblem ? " (problem)" : string.Empty));
            }

            public void Dispose()
            {
                owner.Unregister(this);
            }
        }
    }

    /// <summary>Services of the cash server part of the host.</summary>
    public sealed class CashServerService
    {
        public UpdateTasksQueueManager UpdateTasksQueueManager { get; } = new UpdateTasksQueueManager();
    }

    /// <summary>Entities queued for sending to the server.</summary>
    public sealed class UpdateTasksQueueManager
    {
        private readonly List<object> queue = new List<object>();

        public IReadOnlyList<object> Queued
        {
            get { lock (queue) { return queue.ToList(); } }
        }

        public void AddEntityToUpdateQueue(object entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            lock (queue)
            {
                queue.Add(entity);
            }

            Console.WriteLine("[update queue] " + entity);
        }
    }

    public sealed class UsersService
    {
        /// <summary>The logged-in user's session; null when nobody is logged in.</summary>
        public LoginSession ActiveSession { get; set; }
    }

    /// <summary>Dialogs the host shows; the stand-in prints them.</summary>
    public sealed class UserInteractionService
    {
        public void ShowOk(string message, string title)
        {
            Console.WriteLine("[dialog " + title + "] " + message);
        }

        public void SendErrorMessage(string message)
        {
            Console.WriteLine("[error] " + message);
        }
    }

    public sealed class LicenseService
    {
        public string CrmOrganizationId { get; set; } = string.Empty;

        public string GetCrmOrganizationId()
        {
            return CrmOrganizationId;
        }
    }

    public sealed class MainCashService
    {
        public bool IsMainCash { get; set; } = true;
    }
}

namespace Brarovo.CashServer.Services.Session.Login
{
    /// <summary>A logged-in user's session.</summary>
    public sealed class LoginSession
    {
        public LoginSession(IUser user)
        {
            User = user;
        }

        public IUser User { get; }
    }
}

namespace Brarovo.CashServer.Services.Messages
{
    internal static class MessagesNamespace
    {
    }
}
