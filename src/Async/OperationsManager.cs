/*
 * Queues requests to a remote service, stores them through a data context, and sends them one
 * order at a time on a background worker, while each caller blocks until its response arrives or a
 * timeout passes. The public operations wrap a payload into a request and go through
 * ScheduleAndWait, which pushes it into a subject observed on a single event-loop thread.
 * OnRequestToAdd stores the request and starts TryProcessRequests, which an interlocked flag keeps
 * to one running worker. Each pass picks one order, drops superseded updates, calls the service
 * for each request and publishes each response on onResponse, where the waiting caller matches it
 * by request id. A timer pushes null into the same subject so pending work is retried, and Dispose
 * stops the timer, completes the subject and waits until the event loop has handled it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Brarovo.Framework.Common;
using Brarovo.CashServer.PaymentSystem.jalneLio.Monitoring;
using log4net;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Async
{
    #region OperationsManager

    public sealed class OperationsManager : IDisposable
    {
        #region Fields

        /// <summary>
        /// Requests not yet completed, keyed by request id. The constructor fills it from storage
        /// and CompleteRequest removes entries. Caller threads, the event loop and the worker all
        /// touch it, so it is a concurrent dictionary.
        /// </summary>
        readonly ConcurrentDictionary<Guid, IJalneLioRequest> scheduledRequests;
        readonly OperationsManagerContext context;
        readonly MonitoringService monitoringService;
        readonly IDisposable requestToAddSubscription, timerSubscription;
        /// <summary>
        /// The single thread that handles every item of requestToAdd, so requests are stored and
        /// passes are started in arrival order.
        /// </summary>
        readonly EventLoopScheduler eventLoopScheduler = new EventLoopScheduler();
        readonly ILog log = LogManager.GetLogger(typeof(OperationsManager));
        /// <summary>
        /// Maps each rule to its operation types. Only the RemoveAllPreviousWithSameType entry is
        /// read here, by FilterIfNeeded: of several pending UpdateOrder requests for one order,
        /// only the latest is sent.
        /// </summary>
        readonly Dictionary<ProcessOperationRules, HashSet<JalneLioOperationType>> typesByOperations = new Dictionary<ProcessOperationRules, HashSet<JalneLioOperationType>>
        {
            {
                ProcessOperationRules.RemoveAllPreviousWithSameType,
                new HashSet<JalneLioOperationType>
                {
                    JalneLioOperationType.UpdateOrder
                }
            },
            {
                ProcessOperationRules.WaitForAllPreviousCompleted,
                new HashSet<JalneLioOperationType>
                {
                    JalneLioOperationType.CancelOrder,
                    JalneLioOperationType.AddBonus,
                    JalneLioOperationType.RegisterPaidOrder,
                    JalneLioOperationType.Empty
                }
            }
        };
        bool disposed;
        /// <summary>
        /// Holds 1 while TryProcessRequests runs and 0 otherwise. It is changed only through
        /// Interlocked.
        /// </summary>
        int processRequestsInProgress;
        /// <summary>
        /// Feed of requests to add. Null items come from the timer and only start a processing
        /// pass.
        /// </summary>
        readonly Subject<IJalneLioRequest> requestToAdd = new Subject<IJalneLioRequest>();
        readonly Subject<EventArgsWithResult<IJalneLioRequest, JalneLioResponse>> onResponse =
            new Subject<EventArgsWithResult<IJalneLioRequest, JalneLioResponse>>();
        /// <summary>
        /// Dispose waits on requestToAddCompleted until OnAddCompleted pulses it. lockObject
        /// serializes Dispose, OnTimer and ScheduleNewRequest around the disposed flag.
        /// </summary>
        readonly object requestToAddCompleted = new object(), lockObject = new object();
        /// <summary>
        /// Dispose cancels it. This stops the next processing pass and keeps queued worker tasks
        /// from starting.
        /// </summary>
        readonly CancellationTokenSource stopTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Set after each service call that returns without throwing. ScheduleAndWait uses it to
        /// give up early when the queue seems stalled.
        /// </summary>
        DateTime lastSuccessCallTime;
        /// <summary>
        /// When a request of each order last failed; only the processing loop reads and writes it.
        /// </summary>
        readonly Dictionary<Guid, DateTime> orderFailureTimes = new Dictionary<Guid, DateTime>();

        #endregion

        #region Constructor, Dispose

        /// <summary>
        /// Throws ArgumentNullException on a null context or monitoring service. It loads every
        /// uncompleted request before subscribing, so the first timer tick or the first new request
        /// sends them again.
        /// </summary>
        public OperationsManager(OperationsManagerContext context, MonitoringService monitoringService)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }
            if (monitoringService == null)
            {
                throw new ArgumentNullException("monitoringService");
            }

            this.context = context;
            this.monitoringService = monitoringService;
            log.DebugFormat("Create and start {0}", GetType().FullName);

            log.Debug("Start loading saved requests..");
            using (var dataContext = context.GetDataContext())
            {
                // ToDictionary throws ArgumentException if storage returns two requests with the
                // same id.
                var notCompletedRequests = dataContext.LoadAllNotCompletedRequests()
                    .ToDictionary(r => r.Id, r => r);
                scheduledRequests = new ConcurrentDictionary<Guid, IJalneLioRequest>(notCompletedRequests);
            }

            // OnAddCompleted runs when requestToAdd completes, and only Dispose completes it.
            requestToAddSubscription = requestToAdd.ObserveOn(eventLoopScheduler).Subscribe(OnRequestToAdd, OnAddCompleted);
            // The first tick comes after one period, and later ticks follow every period.
            timerSubscription =
                Observable.Timer(context.CheckTimerPeriod, context.CheckTimerPeriod)
                    .Subscribe(_ => OnTimer());
        }

        /// <summary>
        /// Нельзя вызывать, если из различных потоков в этот момент вызывается <see cref="ScheduleNewRequest"/>.
        /// </summary>
        public void Dispose()
        {
            lock (lockObject)
            {
                if (disposed)
                {
                    return;
                }

                // Cancelling first makes a running pass stop at its next check and keeps queued
                // passes from starting.
                stopTokenSource.Cancel();
                timerSubscription.Dispose();

                // The lock is taken before OnCompleted, so OnAddCompleted cannot pulse before Wait
                // runs. Wait releases the lock so the event-loop thread can take it and pulse.
                // Items already queued are handled before the completion reaches that thread, so
                // Dispose returns only after them.
                lock (requestToAddCompleted)
                {
                    requestToAdd.OnCompleted();
                    Monitor.Wait(requestToAddCompleted);
                }

                requestToAddSubscription.Dispose();
                eventLoopScheduler.Dispose();
                requestToAdd.Dispose();
                onResponse.Dispose();
                // Set last, under lockObject, so a second Dispose returns at once only after the
                // first one has finished.
                disposed = true;
            }
        }

        /// <summary>
        /// Вызывается, когда из subject-а <see cref="requestToAdd"/> последовательность выдала признак окончания.
        /// Генерируется подпиской <see cref="requestToAddSubscription"/>.
        /// </summary>
        void OnAddCompleted()
        {
            log.Info("Subject requestToAdd completed.");
            lock (requestToAddCompleted)
            {
                Monitor.Pulse(requestToAddCompleted);
            }
        }

        /// <summary>
        /// Дата самой старой операции, которая была запланирована, но еще не получила ответа.
        /// If no requests available, return NULL.
        /// </summary>
        public DateTime? ScheduledRequestsOldestUncompletedDate
        {
            get
            {
                // A request can still be in the dictionary while marked completed, between
                // CompleteRequest setting the flag and removing it, so such requests are skipped.
                var request = scheduledRequests.Values.Where(x => !x.Completed).OrderBy(x => x.RequestTime).FirstOrDefault();
                return request?.RequestTime;
            }
        }

        /// <summary>
        /// Количество запланированных операций, которые еще не получили ответ.
        /// </summary>
        public int ScheduledRequestsCount => scheduledRequests.Count(x => !x.Value.Completed);

        /// <summary>
        /// Runs on a timer thread. lockObject keeps it from pushing into a subject that Dispose has
        /// completed or disposed. Ticks are skipped while the service is unavailable.
        /// </summary>
        void OnTimer()
        {
            lock (lockObject)
            {
                if (disposed)
                {
                    return;
                }

                if (!context.IsServiceAvailable())
                {
                    return;
                }

                log.Info("Start adding new empty task by timer.");
                // Null adds nothing. OnRequestToAdd then only starts a pass, which retries
                // whatever is pending.
                requestToAdd.OnNext(null);
            }
        }

        /// <summary>
        /// Runs on the event-loop thread, one item at a time, in push order.
        /// </summary>
        void OnRequestToAdd(IJalneLioRequest request)
        {
            log.InfoFormat("OnRequestsAdd called: {0}", request);

            if (request != null)
            {
                // Wait tasks, such as the empty request from WaitForAllOperationsCompleted, are
                // never stored and live only in memory.
                if (!request.IsWaitTask)
                {
                    try
                    {
                        using (var dataContext = context.GetDataContext())
                        {
                            log.DebugFormat("Schedule new request: {0}", request);
                            dataContext.ScheduleNewRequest(request);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Kept in memory and sent all the same; completing it stores it.
                        log.Error("Request not stored.", ex);
                    }
                }

                // A request whose id is already present replaces the old object.
                scheduledRequests.AddOrUpdate(request.Id, request, (id, r) => request);
                log.InfoFormat("Scheduled requests: {0}", scheduledRequests.Count);
            }

            //Задача запускается, чтобы не блокировать поток.
            System.Threading.Tasks.Task.Factory.StartNew(TryProcessRequests, stopTokenSource.Token, System.Threading.Tasks.TaskCreationOptions.LongRunning, System.Threading.Tasks.TaskScheduler.Default);
        }

        /// <summary>
        /// Every observer receives every response the worker publishes, so callers must filter by
        /// request id, as ScheduleAndWait does. Scheduler.CurrentThread runs the observer on the
        /// publishing thread. Disposing the returned handle stops delivery.
        /// </summary>
        public IDisposable Subscribe(Action<EventArgsWithResult<IJalneLioRequest, JalneLioResponse>> observer)
        {
            return onResponse.ObserveOn(Scheduler.CurrentThread).Subscribe(observer);
        }

        /// <summary>
        /// Throws ObjectDisposedException after Dispose. lockObject keeps it from pushing into the
        /// subject while Dispose completes it.
        /// </summary>
        void ScheduleNewRequest(IJalneLioRequest request)
        {
            lock (lockObject)
            {
                if (disposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                requestToAdd.OnNext(request);
            }
        }

        /// <summary>
        /// Marks the request done and stores its status and any response, except for wait tasks,
        /// then drops it from memory. A null response stores only the status.
        /// </summary>
        void CompleteRequest(IJalneLioRequest request, JalneLioResponse response)
        {
            // Set before UpdateRequest, so the stored request is recorded as completed.
            request.Completed = true;
            if (!request.IsWaitTask)
            {
                using (var dataContext = context.GetDataContext())
                {
                    dataContext.UpdateRequest(request);

                    if (response != null)
                    {
                        dataContext.AddResponse(response);
                        log.DebugFormat("Response received: {0}", response.Xml);
                    }
                }
            }

            IJalneLioRequest removedRequest;
            // A missing entry is only logged, so completing still counts as done.
            if (!scheduledRequests.TryRemove(request.Id, out removedRequest))
            {
                log.ErrorFormat("Request [{0}] not found in dictionary.", request);
            }
        }

        /// <summary>
        /// Expects requests in time order and walks them from newest to oldest. For each filtered
        /// type the newest request is kept and older ones go to forRemove, while other types are
        /// always kept. Example: [Update A, AddBonus B, Update C] gives [AddBonus B, Update C], and
        /// A is removed. Fewer than two requests are returned unchanged with an empty forRemove.
        /// </summary>
        IJalneLioRequest[] FilterIfNeeded(IJalneLioRequest[] requests, out IEnumerable<IJalneLioRequest> forRemove)
        {
            forRemove = Enumerable.Empty<IJalneLioRequest>();
            if (requests.Length < 2)
            {
                return requests;
            }

            var typesForFiltering = typesByOperations[ProcessOperationRules.RemoveAllPreviousWithSameType];
            var needsFiltering = requests.Any(request => typesForFiltering.Contains(request.OperationType));
            if (!needsFiltering)
            {
                return requests;
            }

            // False means no later request of this type has been seen yet.
            var lastTypes = typesForFiltering.ToDictionary(type => type, _ => false);
            var results = new List<IJalneLioRequest>(requests.Length);
            var removed = new List<IJalneLioRequest>();
            foreach (var request in requests.Reverse())
            {
                if (!lastTypes.ContainsKey(request.OperationType))
                {
                    results.Add(request);
                    continue;
                }

                if (lastTypes[request.OperationType])
                {
                    removed.Add(request);
                }
                else
                {
                    results.Add(request);
                    lastTypes[request.OperationType] = true;
                }
            }

            log.DebugFormat("Requests count after filtering: {0}", requests.Length - results.Count);
            forRemove = removed;
            // Results were collected newest first, so reversing them restores time order.
            return results.AsEnumerable().Reverse().ToArray();
        }

        /// <summary>
        /// Reads the payload from storage only when the request does not yet hold it.
        /// </summary>
        void LoadRequestData(IJalneLioRequest request)
        {
            if (request.IsMaterialized)
            {
                return;
            }

            using (var dataContext = context.GetDataContext())
            {
                dataContext.MaterializeRequest(request);
            }
        }

        /// <summary>
        /// CompareExchange lets only one worker run. A task started meanwhile returns at once, and
        /// the running loop picks up its work because every pass rescans the dictionary. The
        /// finally block clears the flag even if a pass throws, so later passes can still start.
        /// </summary>
        void TryProcessRequests()
        {
            if (Interlocked.CompareExchange(ref processRequestsInProgress, 1, 0) == 1)
            {
                return;
            }

            try
            {
                while (ProcessRequests())
                {
                    Thread.Sleep(context.PauseBetweenChains);
                }
            }
            finally
            {
                Interlocked.Exchange(ref processRequestsInProgress, 0);
            }
        }

        /// <summary>
        /// One pass handles the pending requests of one order, chosen as below, up to the first one
        /// that fails; it returns true only while pending work remains.
        /// </summary>
        bool ProcessRequests()
        {
            // Returning false ends the loop. The timer or the next added request starts a new one.
            if (stopTokenSource.Token.IsCancellationRequested)
            {
                return false;
            }

            if (!context.IsServiceAvailable())
            {
                return false;
            }

            // All counts true for an empty dictionary, so an empty queue ends the loop here.
            if (scheduledRequests.Values.All(request => request.Completed))
            {
                return false;
            }

            // Orders whose requests never failed come first, oldest first; then failed orders,
            // the one that failed longest ago first, so a failing order holds back no other order.
            // Each order's requests stay in time order.
            DateTime failureTime;
            // failureTime is shared by the lambdas, but each lookup sets it just before it is
            // read. Example: order X never failed and its request is at t=5, while order Y has a
            // request at t=3 but failed once. X's key is DateTime.MinValue, so X goes first.
            var oldest = scheduledRequests.Values
                .Where(request => !request.Completed)
                .OrderBy(request => orderFailureTimes.TryGetValue(request.OrderId, out failureTime) ? failureTime : DateTime.MinValue)
                .ThenBy(request => request.RequestTime)
                .First();

            // Takes every uncompleted request of the chosen order in time order, including
            // requests newer than those of other orders.
            var orderRequests = scheduledRequests.Values
                .Where(request => !request.Completed && request.OrderId == oldest.OrderId)
                .OrderBy(request => request.RequestTime)
                .ToArray();

            log.DebugFormat("Start process {0} chains for order {1}", orderRequests.Length, oldest.OrderId);

            IEnumerable<IJalneLioRequest> removed;
            orderRequests = FilterIfNeeded(orderRequests, out removed);
            // Superseded requests are loaded, then completed with no response, and their waiters
            // are released without a result.
            foreach (var request in removed)
            {
                if (!request.IsWaitTask)
                {
                    LoadRequestData(request);
                }
                CompleteRequest(request, null);
                request.TryCancelWaiters();
            }

            if (orderRequests.Length == 0)
            {
                return false;
            }
            foreach (var request in orderRequests)
            {
                if (!request.IsWaitTask)
                {
                    LoadRequestData(request);
                }
                try
                {
                    // The organization id comes from JalneLioConfig. If it is empty, Call throws
                    // and the request is handled like a failed call.
                    var response = Call(request, JalneLioConfig.OrganizationId);
                    CompleteRequest(request, response);
                    // A success clears the order's failure mark, which returns the order to the
                    // front group of the ordering.
                    orderFailureTimes.Remove(request.OrderId);

                    var result = new EventArgsWithResult<IJalneLioRequest, JalneLioResponse>(request)
                    {
                        Result = response
                    };
                    // Published after CompleteRequest has stored the response, on the worker
                    // thread. Waiters match it by RequestId.
                    onResponse.OnNext(result);
                }
                catch (Exception ex)
                {
                    log.Error("Operation failed.", ex);
                    // The request is not completed and stays scheduled, so a later pass retries
                    // it.
                    request.TryCancelWaiters();
                    request.ClearData();
                    // Stamps the failure time, which moves this order behind orders that never
                    // failed and behind orders that failed earlier.
                    orderFailureTimes[request.OrderId] = DateTime.Now;
                    // After the pause the pass ends: the order's later requests wait for this one.
                    Thread.Sleep(context.PauseOnError);
                    break;
                }
            }

            // True keeps TryProcessRequests looping on to the next order after a pause.
            return scheduledRequests.Any() && !scheduledRequests.Values.All(request => request.Completed);
        }

        /// <summary>
        /// Dispatches on the operation type: each branch reads the typed payload, sets the
        /// organization id on it and sends it through context.Caller. UpdateOrder,
        /// RegisterPaidOrder, CancelOrder and CancelPayment also go through
        /// monitoringService.LogEvent with an event type. Unknown types throw ArgumentException,
        /// and any exception counts as a failure in ProcessRequests.
        /// </summary>
        JalneLioResponse Call(IJalneLioRequest request, string organizationId)
        {
            log.Debug($"Try do {request.OperationType} with parameter {request.Xml}");

            if (organizationId.IsNullOrEmpty())
            {
                throw new ArgumentNullException("organizationId");
            }

            JalneLioResponse result;
            switch (request.OperationType)
            {
                // Sends nothing to the service. The response only carries the request id, so
                // ScheduleAndWait can match it.
                case JalneLioOperationType.Empty:
                {
                    result = JalneLioResponse.CreateEmpty();
                    result.RequestId = request.Id;
                    break;
                }
                case JalneLioOperationType.UpdateOrder:
                {
                    var updateRequest = request.GetTyped<global::jalneLio.Service.Contracts.Front.Data.JalneLioOrderInfo>();
                    updateRequest.OrganizationExternalId = organizationId;
                    // UpdateOrder, AddBonus and RegisterPaidOrder build the additional information
                    // from the payload's Number, while CancelOrder, UnbindOrder and CancelPayment
                    // use the information stored on the request.
                    var requestAdditionalInformation = new RequestAdditionalInformation
                    {
                        OrderNumber = updateRequest.Number
                    };
                    var card = monitoringService.LogEvent(
                        () =>
                            context.Caller.Execute(
                                service => service.UpdateOrder(updateRequest), requestAdditionalInformation),
                        PosEventType.Update, updateRequest);
                    result = (new JalneLioResponse(request.Id, card));
                    break;
                }
                case JalneLioOperationType.AddBonus:
                {
                    var addBonusRequest = request.GetTyped<global::jalneLio.Service.Contracts.Front.Data.JalneLioRequestInfo>();
                    addBonusRequest.OrganizationExternalId = organizationId;
                    var operationResult = context.Caller.Execute(service => service.AddBonus(addBonusRequest), new RequestAdditionalInformation{
                        OrderNumber = addBonusRequest.Number
                    });
                    result = (new JalneLioResponse(request.Id, operationResult));
                    break;
                }
                case JalneLioOperationType.RegisterPaidOrder:
                {
                        var registerPaidOrderRequest = request.GetTyped<global::jalneLio.Service.Contracts.Front.Data.JalneLioOrderInfo>();
                        registerPaidOrderRequest.OrganizationExternalId = organizationId;

                        var additionalInfo = new RequestAdditionalInformation
                        {
                            OrderNumber = registerPaidOrderRequest.Number
                        };
                        var operationResult = monitoringService.LogEvent(
                            () => context.Caller.Execute(service => service.RegisterPaidOrder(registerPaidOrderRequest), additionalInfo),
                            PosEventType.Close, registerPaidOrderRequest);

                        result = (new JalneLioResponse(request.Id, operationResult));
                    break;
                }
                case JalneLioOperationType.CancelOrder:
                {
                    var cancelOrderRequest = request.GetTyped<global::jalneLio.Service.Contracts.Front.Data.JalneLioAbortRequestInfo>();
                    cancelOrderRequest.OrganizationExternalId = organizationId;
                    var operationResult = monitoringService.LogEvent(
                        () => context.Caller.Execute(service => service.Abort(cancelOrderRequest),
                            request.GetRequestAdditionalInformation()), PosEventType.Reset, cancelOrderRequest);
                    result = new JalneLioResponse(request.Id, operationResult);
                    break;
                }
                case JalneLioOperationType.UnbindOrder:
                {
                    var unbindRequestOrder = request.GetTyped<global::jalneLio.Service.Contracts.Front.Data.JalneLioUnbindOrderRequestInfo>();
                    unbindRequestOrder.OrganizationExternalId = organizationId;
                    context.Caller.ExecuteAction((service) => service.UnbindExternalId(unbindRequestOrder), request.GetRequestAdditionalInformation());

                    // The service returns nothing here, so an empty response carrying the request
                    // id stands for success.
                    result = JalneLioResponse.CreateEmpty();
                    result.RequestId = request.Id;
                    break;
                }
                case JalneLioOperationType.CancelPayment:
                {
                    var cancelPaymentRequest = request.GetTyped<global::jalneLio.Service.Contracts.Front.Data.JalneLioRequestInfo>();
                    cancelPaymentRequest.OrganizationExternalId = organizationId;
                    monitoringService.LogEvent(() => context.Caller.ExecuteAction(service =>
                    {
                        try
                        {
                            service.CancelPayment(cancelPaymentRequest);
                        }
                        catch (System.ServiceModel.FaultException<global::jalneLio.Service.Contracts.Front.Exceptions.JalneLioServiceFault> ex)
                        {
                            // Only the fault for an order already bound to another client is
                            // handled. The order is unbound and the cancel counts as done without
                            // retrying CancelPayment, while any other fault propagates.
                            if (ex.Detail.FaultReason != global::jalneLio.Service.Contracts.Front.Exceptions.JalneLioFaultReason.OrderForCancelPaymentAlreadyBoundToOtherClient)
                            {
                                throw;
                            }
                            log.DebugFormat("Unbind, orderId [{0}]", cancelPaymentRequest.OrderId);
                            var unbindOrderRequest = new global::jalneLio.Service.Contracts.Front.Data.JalneLioUnbindOrderRequestInfo
                            {
                                OrderId = cancelPaymentRequest.OrderId,
                                OrganizationExternalId = organizationId
                            };
                            // Sent at once on the same channel: a queued unbind could only run
                            // after this request, on this thread.
                            service.UnbindExternalId(unbindOrderRequest);
                        }
                    }, request.GetRequestAdditionalInformation()), PosEventType.Refund, cancelPaymentRequest);

                    result = JalneLioResponse.CreateEmpty();
                    result.RequestId = request.Id;
                    break;
                }
                default:
                    throw new ArgumentException(request.OperationType.ToString());
            }
            // Reached only when the call did not throw.
            lastSuccessCallTime = DateTime.Now;
            return result;
        }

        IJalneLioRequest CreateRequest(Guid orderId, JalneLioOperationType operationType, object rawValue, RequestAdditionalInformation requestAdditionalInformation = null)
        {
            return new JalneLioRequest(orderId, operationType, rawValue, requestAdditionalInformation);
        }

        /// <summary>
        /// Запланировать запрос на обновление и дождаться его выполнения.
        /// </summary>
        public global::jalneLio.Service.Contracts.Front.Data.JalneLioCardInfo UpdateOrder(global::jalneLio.Service.Contracts.Front.Data.JalneLioOrderInfo request)
        {
            // new Guid throws for a null or non-GUID OrderId before anything is scheduled.
            var orderId = new Guid(request.OrderId);
            var operation = CreateRequest(orderId, JalneLioOperationType.UpdateOrder, request, null);
            var result = ScheduleAndWait(operation);
            // A null response, from a timeout, an unavailable service or a cancelled wait, makes
            // this return null.
            return result?.GetTyped<global::jalneLio.Service.Contracts.Front.Data.JalneLioCardInfo>();
        }

        /// <summary>
        /// Запланировать запрос на отмену и дождаться его выполнения.
        /// </summary>
        public global::jalneLio.Service.Contracts.Front.Data.JalneLioOperationResult CancelOrder(global::jalneLio.Service.Contracts.Front.Data.JalneLioAbortRequestInfo request, RequestAdditionalInformation requestAdditionalInformation)
        {
            var orderId = new Guid(request.OrderId);
            var operation = CreateRequest(orderId, JalneLioOperationType.CancelOrder, request, requestAdditionalInformation);
            var result = ScheduleAndWait(operation);

            return result?.GetTyped<global::jalneLio.Service.Contracts.Front.Data.JalneLioOperationResult>();
        }

        public void UnbindOrder(global::jalneLio.Service.Contracts.Front.Data.JalneLioUnbindOrderRequestInfo request,
            RequestAdditionalInformation requestAdditionalInformation)
        {
            var orderId = new Guid(request.OrderId);
            var operation = CreateRequest(orderId, JalneLioOperationType.UnbindOrder, request, requestAdditionalInformation);
            // The response is discarded, so the caller is not told about a timeout.
            ScheduleAndWait(operation);
        }

        /// <summary>
        /// Запланировать запрос на отмену оплаты и дождаться его выполнения.
        /// </summary>
        public global::jalneLio.Service.Contracts.Front.Data.JalneLioOperationResult CancelPayment(
            global::jalneLio.Service.Contracts.Front.Data.JalneLioRequestInfo request, RequestAdditionalInformation requestAdditionalInformation)
        {
            var orderId = new Guid(request.OrderId);
            var operation = CreateRequest(orderId, JalneLioOperationType.CancelPayment, request, requestAdditionalInformation);
            var result = ScheduleAndWait(operation);

            return result?.GetTyped<global::jalneLio.Service.Contracts.Front.Data.JalneLioOperationResult>();
        }

        /// <summary>
        /// Запланировать запрос на проведение и дождаться его выполнения.
        /// </summary>
        public global::jalneLio.Service.Contracts.Front.Data.JalneLioOperationResult AddBonus(global::jalneLio.Service.Contracts.Front.Data.JalneLioRequestInfo request)
        {
            var orderId = new Guid(request.OrderId);
            var operation = CreateRequest(orderId, JalneLioOperationType.AddBonus, request, null);
            var result = ScheduleAndWait(operation);

            return result?.GetTyped<global::jalneLio.Service.Contracts.Front.Data.JalneLioOperationResult>();
        }

        public global::jalneLio.Service.Contracts.Front.Data.JalneLioOperationResult RegisterPaidOrder(global::jalneLio.Service.Contracts.Front.Data.JalneLioOrderInfo request)
        {
            var orderId = new Guid(request.OrderId);
            var operation = CreateRequest(orderId, JalneLioOperationType.RegisterPaidOrder, request, null);
            var result = ScheduleAndWait(operation);

            return result?.GetTyped<global::jalneLio.Service.Contracts.Front.Data.JalneLioOperationResult>();
        }

        /// <summary>
        /// Schedule request and wait answer.
        /// </summary>
        JalneLioResponse ScheduleAndWait(IJalneLioRequest request)
        {
            return ScheduleAndWait(request, context.SyncWaitTimeout);
        }

        /// <summary>
        /// Schedule request and wait answer.
        /// </summary>
        JalneLioResponse ScheduleAndWait(IJalneLioRequest request, TimeSpan timeout)
        {
            JalneLioResponse result = null;
            var waitEvent = new ManualResetEventSlim();
            // Subscribes before scheduling, so a response published quickly cannot be missed.
            // Responses that have a null Result or another request id are ignored.
            using (Subscribe(args =>
            {
                if (args.Result == null || args.Result.RequestId != request.Id)
                {
                    return;
                }

                result = args.Result;
                waitEvent.Set();
            }))
            {
                using (var cancellationTokenSource = new CancellationTokenSource())
                {
                    try
                    {
                        // Giving the request this token source lets the request cancel the wait.
                        // Wait then throws OperationCanceledException, which returns null.
                        request.SetWaitResponseTokenSource(cancellationTokenSource);
                        ScheduleNewRequest(request);

                        // && binds tighter than ||. The method returns null without waiting when
                        // the service is down, or when more than one request is scheduled and no
                        // call has succeeded within the timeout. Example: timeout 30 s, two
                        // scheduled, last success 45 s ago gives null at once. The request stays
                        // scheduled either way.
                        if (!context.IsServiceAvailable() ||
                            scheduledRequests.Count > 1 && DateTime.Now - lastSuccessCallTime > timeout ||
                            !waitEvent.Wait(timeout, cancellationTokenSource.Token))
                        {
                            return null;
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        return null;
                    }
                }
            }

            // The worker sets result before it sets the event, and the waiter reads it only after
            // Wait returns true.
            return result;
        }

        /// <summary>
        /// Проверяет наличие незавершённых операций для заказа, 
        /// если таковые имеются - дожидается завершения всех операций для службы jalneLio
        /// </summary>
        public bool WaitForAllOrderOperationsCompleted(Guid orderId)
        {
            // Returns true at once if no scheduled request belongs to the order. Otherwise it
            // waits through WaitForAllOperationsCompleted, as for the whole queue.
            if (scheduledRequests.Values.All(r => r.OrderId != orderId))
            {
                return true;
            }

            return WaitForAllOperationsCompleted(context.SyncWaitTimeout);
        }

        /// <summary>
        /// Дожидается выполнения всех запланированных задач в очереди сервиса jalneLio
        /// </summary>
        public bool WaitForAllOperationsCompleted(TimeSpan timeout)
        {
            // Returns false on a timeout, an unavailable service or a cancelled wait.
            var result = ScheduleAndWait(JalneLioRequest.CreateEmpty(), timeout);
            return result != null;
        }

        #endregion
    }

    #endregion
}
