/*
 * Connects an external bonus and payment service to the cash-server host as a plugin. The code
 * expects the host to call InitContext, then AfterServerStarted, then AfterModelsCreated, and
 * finally Dispose. InitContext registers entity types, the payment type, payment actions and card
 * parsers. AfterServerStarted starts the service facade on a background task and blocks server
 * shutdown until that task finishes. AfterModelsCreated waits for the task, then attaches event
 * handlers, reactive subscriptions and ticker timers, depending on configuration. A payment-type
 * change notification adds or removes those subscriptions as the payment system becomes configured
 * or unconfigured. The handlers send closed orders and bonus data to the service and keep a
 * status-bar item in step with its availability.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using jalneLio.Service.Contracts.Front.Data;
using log4net;
using Brarovo.CashServer.Data;
using Brarovo.CashServer.Data.Entities.Events;
using Brarovo.CashServer.Data.Tasks.Updates;
using Brarovo.CashServer.PaymentSystem.jalneLio.Async;
using Brarovo.CashServer.PaymentSystem.jalneLio.Cheque;
using Brarovo.CashServer.PaymentSystem.jalneLio.Discounts;
using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
using Brarovo.CashServer.PaymentSystem.jalneLio.OrderItems;
using Brarovo.CashServer.PaymentSystem.jalneLio.States;
using Brarovo.CashServer.PaymentSystem.jalneLio.Evtazo;
using Brarovo.CashServer.Plugins;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Deliveries;
using Brarovo.CashServer.Services.Data.LockInfo;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.EntityBuilders.Orders;
using Brarovo.CashServer.Services.Extensions;
using Brarovo.CashServer.Services.Messages;
using Brarovo.CashServer.Services.Session.Login;
using Brarovo.Data;
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Framework.Common;
using Brarovo.Framework.Data;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Extensions.Disposables;
using Brarovo.Front.Api.Marketing;
using Brarovo.Front.Api.Marketing.Discounts;
using Brarovo.Front.Common.Ui;
using Brarovo.Front.Common.Ui.MvcFramework;
using Brarovo.Front.Controllers;
using Brarovo.Front.Controllers.Core;
using Brarovo.Front.Localization.Resources;
using Brarovo.Front.Main.MVC;
using Brarovo.Front.Main.MVC.Views;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    /// <summary>
    /// Платежная система braratro.net
    /// </summary>
    public sealed class JalneLioPluginContext : ICashServerPluginContext, IDisposable
    {
        private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof(JalneLioPluginContext));

        /// <summary>
        /// Caches wizard results by delivery order Id. It is internal and static, so other classes
        /// of the plugin can share it. An entry is dropped when its delivery order entity is
        /// removed; see the subscription in SubscribeDisposableSubscribers.
        /// </summary>
        internal static readonly ConcurrentDictionary<Guid, IJalneLioWizardResult> LatestWizardResultForDeliveriesCache =
            new ConcurrentDictionary<Guid, IJalneLioWizardResult>();

        /// <summary>
        /// Holds only the PaymentTypeChanged subscription. It lives for the whole plugin lifetime
        /// and is disposed only in Dispose, so configuration changes can still be observed after
        /// everything else has been unsubscribed.
        /// </summary>
        private readonly CompositeDisposable disposePaymentChangeSubscriber = new CompositeDisposable();

        /// <summary>
        /// A fresh set is created on each SubscribeDisposableSubscribers call and set back to null
        /// by CleanDisposableSubsribers. It is null whenever the reactive subscriptions are
        /// inactive.
        /// </summary>
        private CompositeDisposable disposeResubscribedSubscribers;

        private PluginEnvironment environment;

        /// <summary>
        /// Set in AfterServerStarted, then awaited and cleared in AfterModelsCreated. It stays null
        /// when there is no cash server or shutdown was already requested, and AfterModelsCreated
        /// then does nothing.
        /// </summary>
        private Task entityDependentServicesInit;

        /// <summary>
        /// Starts at construction time, so the first timer-driven ping comes at least
        /// PingTimerInterval later.
        /// </summary>
        private DateTime lastPingTime = DateTime.Now;

        private INotificationService notificationService;

        private IOperationService operationService;

        private readonly object paymentTypeChangedSyncObj = new object();

        /// <summary>
        /// This lock is static, so one lock guards trayStatus across all instances. ChangeStatus
        /// can be reached from the init task and from ticker callbacks.
        /// </summary>
        private static readonly object statusSyncObj = new object();

        private IStatusBarItem trayStatus;

        /// <summary>
        /// A scheduled request still uncompleted after this age makes CheckScheduledRequests show
        /// an error message.
        /// </summary>
        private static readonly TimeSpan OldestRequestInQueue = TimeSpan.FromHours(3);
        private static readonly TimeSpan ErrorMessageShowTime = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan PingTimerInterval = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Действия при работе с оплатами
        /// </summary>
        internal static JalneLioPaymentActions PaymentActions { get; private set; }

        /// <summary>
        /// Null until AfterModelsCreated creates it from the operation service.
        /// </summary>
        public static PointOfSaleService PointOfSaleService { get; private set; }

        internal static PreliminaryPaymentItemEditingContext CurrentPreliminaryPaymentItemEditingContext { get; set; }


        /// <summary>
        /// Runs registrations that do not depend on the server having started. The payment-type
        /// registration and PaymentActions are done for every environment. The order item
        /// processor, card parsers and storage directory are set up only when a cash server exists.
        /// </summary>
        public void InitContext(PluginEnvironment pluginEnvironment)
        {
            environment = pluginEnvironment;
            var serviceFactory = ServiceFactory.Instance;

            // Registers each plugin entity type with the entity registry under its full type name.
            EntitiesRegistryBase.AddTypeWithFullName<JalneLioBonus>();
            EntitiesRegistryBase.AddTypeWithFullName<JalneLioPaymentItem>();
            EntitiesRegistryBase.AddTypeWithFullName<JalneLioReplenishmentCheque>();
            EntitiesRegistryBase.AddTypeWithFullName<JalneLioPaymentCheque>();
            EntitiesRegistryBase.AddTypeWithFullName<JalneLioReplenishmentData>();
            EntitiesRegistryBase.AddTypeWithFullName<JalneLioSettings>();

            ObjectConverter.PutCashServerType<JalneLioSettings>();

            NonCashPaymentType.RegisterExternalPaymentType(
                PaymentSystemNames.JalneLio, new JalneLioPaymentType());

            // PaymentActions is assigned before the cash-server check, so the static property is
            // set even in environments without a cash server.
            PaymentActions = new JalneLioPaymentActions();
            serviceFactory.PaymentActions.RegisterPaymentAction(PaymentActions);

            if (!PluginEnvironmentHelper.IsCashServerExists(environment))
                return;
            serviceFactory.PaymentActions
                .RegisterServiceOrderItemProcessor<JalneLioReplenishmentData, JalneLioReplenishmentProcessor>();

            serviceFactory.CardParsers.AddParser(new EvtazoCardParser());
            serviceFactory.CardParsers.AddParser(new JalneLioAuthorizedParser());
            serviceFactory.CardParsers.AddParser(new JalneLioDiscountCardParser(), true);
            serviceFactory.CardParsers.AddParser(new Brarovo.Front.Common.Ui.Core.CardProcessor.CardParser.MagnetCardParser());
            serviceFactory.CardParsers.AddParser(new JalneLioPreliminaryPaymentsCardParser());

            // Directory.CreateDirectory does nothing if the directory already exists, so repeated
            // starts are harmless.
            Directory.CreateDirectory(JalneLioCommon.GetPluginStorageDirectory());
        }

        /// <summary>
        /// Shutdown is disabled on the UI thread before any background work begins. If stopping was
        /// already requested, the method returns without starting initialization.
        /// entityDependentServicesInit then stays null, and AfterModelsCreated skips all of its
        /// work.
        /// </summary>
        public void AfterServerStarted()
        {
            if (!PluginEnvironmentHelper.IsCashServerExists(environment))
                return;
            JalneLioCommon.SetJalneLioPaymentTypes();

            //Prevent server from shutting down till initialization is complete
            var disableStopping = UiDispatcher.Execute(
                () => MainControllerInstance.Instance.StopRequested
                    ? null
                    : MainControllerInstance.Instance.DisableServerStopping());
            if (disableStopping == null)
                return;

            // The facade instance is created and its entity-dependent services are started off the
            // UI thread. The first ping runs as a separate task that is not awaited, so this task
            // can finish before that ping does.
            entityDependentServicesInit = Task.Run(() =>
            {
                JalneLioServiceFacade.InitInstance();
                JalneLioServiceFacade.Instance.InitEntityDependentServices();
                Task.Factory.StartNew(PingJalneLioServer);
            });
            // Runs on the UI scheduler whatever the task's outcome, because ContinueWith without
            // options also fires on fault. Server stopping is therefore always re-enabled once
            // initialization ends.
            entityDependentServicesInit.ContinueWith(_ =>
            {
                disableStopping.Dispose();
            }, UiDispatcher.TaskScheduler);
        }

        /// <summary>
        /// Requires AfterServerStarted to have created the init task. Wait blocks until the facade
        /// is ready. If the task faulted, Wait throws an AggregateException and nothing below runs.
        /// The field is nulled, so a second call returns at once.
        /// </summary>
        public void AfterModelsCreated(IServiceProvider serviceProvider)
        {
            if (entityDependentServicesInit == null)
                return;

            entityDependentServicesInit.Wait();
            entityDependentServicesInit = null;

            Log.Debug("AfterModelCreated called");
            if (PluginEnvironmentHelper.IsMainControllerExists(environment))
            {
                ((ViewManager)Controller.ViewManager).RegisterPluginScreen<JalneLioConfigPageState>(
                    "Solvonor", PluginConfigPageRequirements.CashServerRequired);
                Log.Debug("JalneLioConfigPageState added");
            }
            notificationService = serviceProvider.GetService<INotificationService>();
            operationService = serviceProvider.GetService<IOperationService>();

            PointOfSaleService = new PointOfSaleService(operationService);

            // Order events and reactive subscriptions need the payment system configured and not
            // muted. Timers below need only the configured check. The payment-type subscription
            // further down needs only the not-muted check.
            if (JalneLioCommon.IsJalneLioConfigured() && !JalneLioFrontConfig.Instance.MuteForPlatiusApiPlugin)
            {
                SubscribeEvents();
                SubscribeDisposableSubscribers();
                Log.Debug("All events subscribed.");
            }
            else
            {
                Log.Debug("All events didnt subscribe.");
            }

            if (JalneLioCommon.IsJalneLioConfigured())
            {
                RegisterTimers();
                Log.Debug("All timers subscribed.");
            }
            else
            {
                Log.Debug("All timers didnt subscribe.");
            }

            if (!JalneLioFrontConfig.Instance.MuteForPlatiusApiPlugin)
            {
                // The only path by which subscriptions are later added or removed. When muted,
                // this is never attached, so later configuration changes have no effect on
                // subscriptions.
                disposePaymentChangeSubscriber.Add(notificationService.PaymentTypeChanged
                    .Subscribe(_ => OnPaymentTypeChanged()));
                Log.Debug("PaymentTypeChanged event subscribe.");
            }
            Log.Debug("AfterModelCreated end");
        }

        /// <summary>
        /// Removing event handlers that were never attached is a no-op in C#. The null-conditional
        /// call covers the case where reactive subscriptions were never created, so Dispose works
        /// in any configuration state.
        /// </summary>
        public void Dispose()
        {
            UnregisterTimers();
            UnsubscribeEvents();
            disposePaymentChangeSubscriber.Dispose();
            disposeResubscribedSubscribers?.Dispose();
            JalneLioServiceFacade.ReleaseInstance();
            Log.Debug("Solvonor pluging Dispose called");
        }

        #region Subscribe and unsubscribe all

        /// <summary>
        /// Counterpart of ResubscribeSubscribers. It removes timers, events and reactive
        /// subscriptions together, so the plugin stops all background work when the payment type
        /// disappears.
        /// </summary>
        private void CleanSubscribers()
        {
            UnregisterTimers();
            UnsubscribeEvents();
            CleanDisposableSubsribers();
        }

        private void ResubscribeSubscribers()
        {
            RegisterTimers();
            SubscribeEvents();
            SubscribeDisposableSubscribers();
        }

        #endregion

        #region Subscribe and unsubscribe events

        /// <summary>
        /// Adding the same handler twice would run it twice per event. These calls therefore happen
        /// only at startup or on a transition from unconfigured to configured, paired with
        /// UnsubscribeEvents.
        /// </summary>
        private void SubscribeEvents()
        {
            Events.OrderClosed += OnOrderClosed;
            Events.CollectJalneLioDiscountMarketingCampaigns += Events_CollectJalneLioDiscountMarketingCampaigns;
        }

        private void UnsubscribeEvents()
        {
            Events.OrderClosed -= OnOrderClosed;
            Events.CollectJalneLioDiscountMarketingCampaigns -= Events_CollectJalneLioDiscountMarketingCampaigns;
        }

        #endregion

        #region Subscribe and Unsubscribe disposable subscribers

        /// <summary>
        /// Creates a new set without disposing any previous one. It is reached only at startup or
        /// after CleanSubscribers has released the old set. The placeholder screen is pushed only
        /// after every subscription below is attached, so the Zip sees it.
        /// </summary>
        private void SubscribeDisposableSubscribers()
        {
            disposeResubscribedSubscribers = new CompositeDisposable();
            // Removing a delivery order also removes its cached wizard result, so the cache does
            // not grow with deleted orders.
            disposeResubscribedSubscribers.Add(ServiceFactory.Instance.FrontEntities
                .GetObserverableFor<IDeliveryOrderEntity>()
                .Where(e => e.EventType == EntityEventType.Remove)
                .Select(e => e.Entity)
                .Subscribe(order => LatestWizardResultForDeliveriesCache.TryRemove(order.Id, out _)));

            // The subject supplies one placeholder screen ahead of the real notifications. Every
            // real screen, including the first, can then be paired with a predecessor.
            var screenChanges = new Subject<IScreen>();

            // Concat switches to ScreenChanged only after the subject completes.
            // Publish().RefCount() makes the two Zip inputs share one subscription instead of each
            // subscribing to the source separately.
            var screenChanged = Observable.Concat(screenChanges, notificationService.ScreenChanged)
                .Publish()
                .RefCount();

            disposeResubscribedSubscribers.Add(notificationService.SubscribeOnBillChequePrinting(
                id => JalneLioChequeSubscriber.OnBillChequePrinted(id, operationService)));

            disposeResubscribedSubscribers.Add(notificationService.SubscribeOnCashChequePrinting(
                id => JalneLioChequeSubscriber.OnCashRegisterChequePrinted(id, operationService)));

            disposeResubscribedSubscribers.Add(notificationService.SubscribeOnOrderStorning(
                    JalneLioOrderChangedSubscriber.OnOrderStorned));

            // Pairs each screen with the one after it. For the sequence placeholder, A, B the
            // pairs are (placeholder, A) and (A, B). Pairs involving no order edit screen are
            // filtered out.
            disposeResubscribedSubscribers.Add(screenChanged.Zip(screenChanged.Skip(1),
                (prevScreen, currScreen) => new
                {
                    PreviousScreen = prevScreen,
                    CurrentScreen = currScreen
                }).Where(arg => arg.CurrentScreen is IOrderEditScreen ||
                                arg.PreviousScreen is IOrderEditScreen).Subscribe(obj =>
                {
                    // Both branches can run for one pair, for example when one order edit screen
                    // replaces another. Leaving is handled before entering.
                    if (obj.PreviousScreen is IOrderEditScreen)
                    {
                        JalneLioScreenChangedSubscriber.OnNavigatedFromOrderEdit();
                    }

                    if (obj.CurrentScreen is IOrderEditScreen orderScreen)
                    {
                        JalneLioScreenChangedSubscriber.OnNavigatedToOrderEdit(orderScreen);
                    }
                }));

            disposeResubscribedSubscribers.Add(
                notificationService.SubscribeOnOrderSplitByCashRegisters(
                    JalneLioOrderChangedSubscriber.OnOrderDividedByCashRegisters));

            disposeResubscribedSubscribers.Add(
                JalneLioServiceFacade.Instance.SubscribeToOperationComplete(OnOperationComplete));

            disposeResubscribedSubscribers.Add(
                notificationService.OrderBillCancelled.Subscribe(
                    JalneLioOrderChangedSubscriber.OnOrderBillCancelled));

            // Emitted synchronously after all subscriptions exist. The subject is hot, so an
            // earlier emission would be lost. Completing it hands the stream over to
            // ScreenChanged.
            screenChanges.OnNext(new FakeScreen());
            screenChanges.OnCompleted();
            screenChanges.Dispose();
        }

        /// <summary>
        /// Serves only as the leading placeholder in the screen stream. It is never serialized
        /// here, so GetObjectData throws NotSupportedException.
        /// </summary>
        [Serializable]
        private sealed class FakeScreen : IScreen
        {
            public void GetObjectData(SerializationInfo info, StreamingContext context)
                => throw new NotSupportedException();
        }

        /// <summary>
        /// Nulling the field lets the null-conditional dispose in Dispose be skipped. It also marks
        /// that a later resubscribe may create a new set.
        /// </summary>
        private void CleanDisposableSubsribers()
        {
            disposeResubscribedSubscribers?.Dispose();
            disposeResubscribedSubscribers = null;
        }

        #endregion

        #region Timers

        /// <summary>
        /// FiveSecondsElapsed drives pinging, but OnPingTimerElapsed throttles it to
        /// PingTimerInterval. The minute, thirty-second and hour ticks refresh settings, check the
        /// request queue and upload diagnostics.
        /// </summary>
        private void RegisterTimers()
        {
            Brarovo.Front.Common.Ui.Core.Ticker.Instance.FiveSecondsElapsed += OnPingTimerElapsed;
            Brarovo.Front.Common.Ui.Core.Ticker.Instance.MinuteElapsed += OnMinuteElapsed;
            Brarovo.Front.Common.Ui.Core.Ticker.Instance.ThirtySecondsElapsed += OnThirtySecondsElapsed;
            Brarovo.Front.Common.Ui.Core.Ticker.Instance.HourElapsed += OnHourElapsed;
        }

        private void UnregisterTimers()
        {
            Brarovo.Front.Common.Ui.Core.Ticker.Instance.FiveSecondsElapsed -= OnPingTimerElapsed;
            Brarovo.Front.Common.Ui.Core.Ticker.Instance.MinuteElapsed -= OnMinuteElapsed;
            Brarovo.Front.Common.Ui.Core.Ticker.Instance.ThirtySecondsElapsed -= OnThirtySecondsElapsed;
            Brarovo.Front.Common.Ui.Core.Ticker.Instance.HourElapsed -= OnHourElapsed;
        }

        private static void OnMinuteElapsed(object sender, Brarovo.Front.Common.Ui.Core.TickerEventArgs args)
        {
            GetAndUpdateJalneLioSettings();
        }

        /// <summary>
        /// Does nothing unless the system is configured and a server is reachable. Front and
        /// delivery settings are fetched independently, so a JalneLioException on one still lets
        /// the other update. A null or failed result leaves the cached settings unchanged.
        /// Exceptions of other types are not caught here.
        /// </summary>
        private static void GetAndUpdateJalneLioSettings()
        {
            if (!JalneLioCommon.IsJalneLioConfigured() ||
                !JalneLioServiceFacade.Instance.IsPosServerOrMainServerIfNotCachedAvailable())
            {
                return;
            }

            global::jalneLio.Service.Contracts.Front.Data.FrontSettings frontSettings = null;
            try
            {
                frontSettings = JalneLioServiceFacade.Instance.GetFrontSettings();
            }
            catch (JalneLioException)
            {
                Log.Debug("GetFrontSettings failed");
            }

            if (frontSettings != null)
            {
                FrontSettings.Instance.Update(frontSettings);
            }

            global::jalneLio.Service.Contracts.Front.Data.DeliverySettings deliverySettings = null;
            try
            {
                deliverySettings = JalneLioServiceFacade.Instance.GetDeliverySettings();
            }
            catch (JalneLioException)
            {
                Log.Debug("GetDeliverySettings failed");
            }

            if (deliverySettings != null)
            {
                DeliverySettings.Instance.Update(deliverySettings);
            }
        }

        private static void OnHourElapsed(object sender, Brarovo.Front.Common.Ui.Core.TickerEventArgs args)
        {
            // Writes the machine name and IP addresses to the log once an hour, then attempts the
            // diagnostic upload.
            Log.InfoFormat(
                "ComputerName: {0}, IpAddresses: {1}", Environment.MachineName, JalneLioCommon.GetIpAddresses());

            UploadFrontSelfDiagnosticInfoData();
        }

        /// <summary>
        /// Every exception is caught and only logged at debug level, so a failed upload never
        /// escapes into the ticker callback.
        /// </summary>
        private static void UploadFrontSelfDiagnosticInfoData()
        {
            if (!JalneLioCommon.IsJalneLioConfigured())
                return;

            try
            {
                // The same timestamp is used for the need check and the upload, so both decisions
                // refer to one moment.
                var now = DateTime.Now;
                if (DiagnosticDataService.Instance.NeedUploadFrontSelfDiagnosticInfoData(now))
                {
                    JalneLioServiceFacade.Instance.UploadFrontSelfDiagnosticInfoData(now);
                }
            }
            catch (Exception ex)
            {
                Log.Debug("UploadFrontSelfDiagnosticInfoData for server failed", ex);
            }
        }

        private static void OnThirtySecondsElapsed(object sender, Brarovo.Front.Common.Ui.Core.TickerEventArgs args)
        {
            CheckScheduledRequests();
        }

        /// <summary>
        /// Skipped when the system is unconfigured or unavailable. Example: the oldest uncompleted
        /// request dates from 08:00 and it is now 11:30. The age is 3h30m, which exceeds 3h, so an
        /// error shows for 30 seconds. At exactly 3h the comparison is not greater, so nothing is
        /// shown. Because this runs every thirty seconds, the message repeats while the backlog
        /// remains.
        /// </summary>
        private static void CheckScheduledRequests()
        {
            if (!CheckJalneLioConfiguration())
                return;

            var uncompletedDate = JalneLioServiceFacade.Instance.GetScheduledRequestsOldestUncompletedDate();
            if (uncompletedDate.HasValue &&
                DateTime.Now - uncompletedDate.Value > OldestRequestInQueue)
            {
                ServiceFactory.Instance.Messages.AddErrorMessage(
                    JalneLioLocalResources.ProblemWhenSendingDataToAlrilix, MessagesResources.jalneLio, ErrorMessageShowTime, false);
            }
        }

        /// <summary>
        /// A missing organization id only raises a message. It does not make the method return
        /// false, so the result depends on configuration and availability. The message repeats on
        /// every check until the id is set.
        /// </summary>
        private static bool CheckJalneLioConfiguration()
        {
            if (!JalneLioCommon.IsJalneLioConfigured())
                return false;

            if (JalneLioConfig.OrganizationId.IsNullOrEmpty())
            {
                ServiceFactory.Instance.Messages.AddErrorMessage(
                    JalneLioLocalResources.NotSetUpPaymentTypeBraratro, MessagesResources.jalneLio, ErrorMessageShowTime, false);
            }

            return JalneLioServiceFacade.Instance.IsJalneLioAvailable();
        }

        #endregion

        #region PaymentTypeChanged event

        /// <summary>
        /// Serialized so two rapid notifications cannot both see the same old state and subscribe
        /// twice. The configured flag is read before and after SetJalneLioPaymentTypes to detect a
        /// transition.
        /// </summary>
        private void OnPaymentTypeChanged()
        {
            lock (paymentTypeChangedSyncObj)
            {
                var oldPaymentIsConfigured = JalneLioCommon.IsJalneLioConfigured();
                JalneLioCommon.SetJalneLioPaymentTypes();
                UpdateSubscriptions(oldPaymentIsConfigured, JalneLioCommon.IsJalneLioConfigured());
            }
        }

        /// <summary>
        /// Acts only on a change of state. If the old and new flags are equal, nothing happens, so
        /// repeated notifications never subscribe or unsubscribe twice.
        /// </summary>
        private void UpdateSubscriptions(bool oldIsPaymentConfigured, bool newIsPaymentConfigured)
        {
            if (oldIsPaymentConfigured && !newIsPaymentConfigured)
            {
                CleanSubscribers();
                Log.Debug("braratro.net payment type disappeared. All events unsubscribed.");
            }

            if (!oldIsPaymentConfigured && newIsPaymentConfigured)
            {
                ResubscribeSubscribers();
                Log.Debug("braratro.net payment type appeared. All events subscribed.");
            }
        }

        #endregion

        /// <summary>
        /// Handles only RegisterPaidOrder and AddBonus results; other operations are ignored. For
        /// AddBonus, the prepared cheque footer is stored on the order's bonus, and no bonus event
        /// is created. For RegisterPaidOrder, an event already on the bonus is reused. Otherwise
        /// one is built from the order's close time and the result's sum and card id. If neither is
        /// available, nothing is queued. The order must still be present among the front entities,
        /// or an error is logged.
        /// </summary>
        private static void OnOperationComplete(EventArgsWithResult<IJalneLioRequest, JalneLioResponse> args)
        {
            if (args.Value.OperationType != JalneLioOperationType.RegisterPaidOrder
                && args.Value.OperationType != JalneLioOperationType.AddBonus)
            {
                return;
            }

            var entity =
                ServiceFactory.Instance.FrontEntities.TryGet<IBaseOrderEntity>(args.Value.OrderId);
            if (entity == null)
            {
                Log.ErrorFormat(
                    "Can not find order {0}. Bonus event creation skipped.",
                    args.Value.OrderId);
                return;
            }

            // May be null; every later use checks it.
            var jalneLioOperationResult = args.Result.GetTyped<JalneLioOperationResult>();

            // Устанавливаем данные по бонусам в заказ
            var bonus = entity.BonusItems.GetJalneLioBonus();
            if (args.Value.OperationType == JalneLioOperationType.AddBonus)
            {
                if (bonus != null &&
                    jalneLioOperationResult != null &&
                    !jalneLioOperationResult.ChequeFooterXml.IsNullOrEmpty())
                {
                    Log.Info("ChequeComment recieved");
                    bonus.ChequeComment = JalneLioChequeSubscriber.GetPreparedChequeFooter(
                        jalneLioOperationResult.ChequeFooterXml);
                }
                return;
            }

            OrderBonusEvent bonusEvent = null;
            if (bonus != null && bonus.BonusEvent != null)
            {
                bonusEvent = bonus.BonusEvent;
            }
            else if (jalneLioOperationResult != null)
            {
                bonusEvent = new OrderBonusEvent(
                    entity.CloseInfo.CloseTime,
                    jalneLioOperationResult.OperationSum,
                    jalneLioOperationResult.CardExternalId,
                    JalneLioCommon.GetBonusName());
            }

            // Сериализуем события бонусов, если они есть
            if (bonusEvent != null)
            {
                ServiceFactory.Instance.CashServer.UpdateTasksQueueManager.AddEntityToUpdateQueue(
                    bonusEvent.ConvertTo(entity));
            }
        }

        #region Order operations

        /// <summary>
        /// Returns at once unless the system is configured and the order has a payment of this
        /// system's type. Diagnostic counters are updated for every such order. Only orders without
        /// a bonus item have the paid order registered here. A non-null result adds the card
        /// identity as a bonus and saves the order using the lock token from e.Value. A null result
        /// leaves the order unsaved.
        /// </summary>
        [AllowedToBeUsed(
            "Логика платформы предполагает, что платежная система при каждом закрытии заказа " +
            "проверяет состояние бонусов, однако данная логика поменялась, и сейчас бонусы могут " +
            "напрямую получаться платежными системами через IOrderEntityService, где их обновление " +
            "контролируется платежной системой. Разблокировано в ветке " +
            "1-3499_im-minusov_skidki_semeyniy_klub_solvonor_v_api_servera_frona_2_4_0")]
        private void OnOrderClosed(
            object sender,
            ModelEventArgs<IBaseOrderBuilder, ILockedObjectsToken> e)
        {
            if (!JalneLioCommon.IsJalneLioConfigured())
                return;

            var order = e.Model;

            var paymentType = JalneLioCommon.GetPaymentTypeFromOrderOrDefault(order.GetPaymentItems());
            if (paymentType == null)
                return;

            if (JalneLioCommon.IsNeedToGiveBonus(order))
            {
                // Начисляем бонусы
                var bonus = order.BonusItems.GetJalneLioBonus();
                // Бонусы ранее не были начислены
                if (bonus != null && bonus.OperationId == Guid.Empty)
                {
                    JalneLioBonusProcessor.Process(order);
                }
            }

            DiagnosticDataService.Instance.RegisterPaidOrder(order);

            DiagnosticDataService.Instance.IncreaseSumForBonus(order, order.GetOrderSumForBonus());

            if (order.BonusItems.HasJalneLioBonus())
                return; // РАБОТАМ ТОЛЬКО С ТЕМ ЧТО НАЧИСЛИЛИ БОНУСОВ, ЕСЛИ ЭТИ ПЛАТЕЖИ ОНИ БУДУТ НАЧИСЛЕНЫ ПРИДЁТ EVENT В ПРОСЛУШКУ

            var jalneLioOrderInfo = order.CreateJalneLioOrderInfo(paymentType);
            // The sent sum is the order's sum for bonus, not its full total, matching the amount
            // counted in diagnostics above.
            jalneLioOrderInfo.Sum = order.GetOrderSumForBonus();
            var result = JalneLioServiceFacade.Instance.RegisterPaidOrder(jalneLioOrderInfo);

            if (result != null)
            {
                order.AddOrUpdateJalneLioBonus(new JalneLioCardIdentity(result.CardExternalId, result.CardExternalIdType));
                order.ToBaseOrder().Save(e.Value);
            }
        }

        #endregion

        #region CollectJalneLioDiscountMarketingCampaigns event

        /// <summary>
        /// Fills the collection only when the order has a payment of this system's type and
        /// UpdateOrder returns card data. Otherwise the collection keeps whatever it held.
        /// PointOfSaleService is set before this handler is attached, since both happen in
        /// AfterModelsCreated.
        /// </summary>
        private void Events_CollectJalneLioDiscountMarketingCampaigns(
            object sender,
            ModelEventArgs<DiscountMarketingCampaignsCollection> e)
        {
            var order = e.Model.Order;

            if (JalneLioCommon.GetPaymentTypeFromOrderOrDefault(order.GetPaymentItems()) == null)
            {
                return;
            }


            var card = JalneLioOperations.UpdateOrder(order, PointOfSaleService.GetPointOfSale(order.Id));
            if (card == null)
            {
                return;
            }

            // Both values are replaced together from the same card result, so the campaigns and
            // the total discount stay consistent.
            e.Model.Campaigns = card.DiscountMarketingCampaigns;
            e.Model.TotalDiscount = card.TotalDiscountSum;
        }

        #endregion

        #region Ping and status

        /// <summary>
        /// Called every five seconds but pings only when at least PingTimerInterval has passed.
        /// With lastPingTime at 0s, ticks at 5s and 10s do nothing and the tick at 15s pings.
        /// lastPingTime is updated before the ping, so the next interval counts from this ping's
        /// start.
        /// </summary>
        private void OnPingTimerElapsed(object sender, Brarovo.Front.Common.Ui.Core.TickerEventArgs e)
        {
            if (DateTime.Now - lastPingTime >= PingTimerInterval)
            {
                lastPingTime = DateTime.Now;
                PingJalneLioServer();
            }
        }

        /// <summary>
        /// Removes the status item when the system is unconfigured or ping is disabled. Returns
        /// without touching the status if no facade instance exists. Otherwise it pings and shows
        /// the online or offline text, flagging a problem only when offline. It runs from the
        /// startup task and from ticker callbacks.
        /// </summary>
        private void PingJalneLioServer()
        {
            if (!JalneLioCommon.IsJalneLioConfigured())
            {
                Log.Debug("braratro.net is disabled or unavailable: " + JalneLioCommon.GetJalneLioConfigurationError());
                ChangeStatus(null, false);
                return;
            }

            Log.DebugFormat("Ping enabled [{0}]", JalneLioFrontConfig.Instance.ServerPingEnabled);
            if (!JalneLioFrontConfig.Instance.ServerPingEnabled)
            {
                ChangeStatus(null, false);
                return;
            }

            var facade = JalneLioServiceFacade.Instance;
            if (facade == null)
                return;
            facade.Ping();

            var available = facade.IsJalneLioAvailable();
            ChangeStatus(
                available
                    ? JalneLioLocalResources.OnlineFormat
                    : JalneLioLocalResources.OfflineFormat,
                !available);
        }

        /// <summary>
        /// A null textFormat means no status to show, and any existing item is disposed. A non-null
        /// format lazily registers the item and fills {0} with the localized system name. The lock
        /// keeps concurrent callers from registering two items or using one after disposal.
        /// </summary>
        private void ChangeStatus(string textFormat, bool hasProblem = false)
        {
            lock (statusSyncObj)
            {
                if (trayStatus == null && textFormat == null)
                    return;

                if (textFormat == null)
                {
                    trayStatus.Dispose();
                    trayStatus = null;
                    return;
                }

                if (trayStatus == null)
                {
                    trayStatus = ServiceFactory.Instance.StatusBar.RegisterStatusBar(100, 1d);
                }

                trayStatus.ChangeStatus(
                    string.Format(textFormat, JalneLioLocalResources.JalneLio),
                    hasProblem);
            }
        }

        #endregion
    }
}
