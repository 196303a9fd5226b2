/*
 * Wraps server calls so that each success or failure is stored locally as a POS event, and runs a
 * background loop that forwards the stored events to the server. LogEvent times the call from its
 * start. It stores a success or error event through a fresh data context, then returns the result
 * or rethrows. The loop is started by the constructor and stopped by Dispose. It loads unsent
 * events, sends them in batches of ten through the caller, and removes each batch locally once the
 * send returns without throwing. A thrown send ends the pass and delays the next one by an hour;
 * otherwise the loop waits five seconds.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.CashServer.PaymentSystem.jalneLio.Async;
using Brarovo.Framework.Common;
using log4net;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Monitoring
{
    public sealed class MonitoringService : IDisposable
    {
        /// <summary>
        /// Factory for data contexts; each store, load or remove opens its own context and disposes
        /// it when done.
        /// </summary>
        private readonly Func<IJalneLioOperationDataContext> getDataContext;
        private readonly IJalneLioCaller caller;
        private readonly string organizationId;
        /// <summary>
        /// Owned by this instance; its token ends the processing loop, and Dispose cancels and then
        /// disposes it.
        /// </summary>
        private readonly CancellationTokenSource processEventsCts;
        private readonly ILog log = LogManager.GetLogger(typeof(MonitoringService));
        /// <summary>
        /// Pending events are sent in groups of this size; for example, 23 events go as batches of
        /// 10, 10 and 3.
        /// </summary>
        private const int RequestBatchSize = 10;
        /// <summary>
        /// Wait before the next pass after a send has thrown.
        /// </summary>
        private static readonly TimeSpan DefaultDelayOnException = TimeSpan.FromHours(1);
        private static readonly TimeSpan DefaultDelay = TimeSpan.FromSeconds(5);

        public MonitoringService(Func<IJalneLioOperationDataContext> getDataContext, IJalneLioCaller caller, string organizationId)
        {
            if (getDataContext == null)
            {
                throw new ArgumentNullException(nameof(getDataContext));
            }
            if (caller == null)
            {
                throw new ArgumentNullException(nameof(caller));
            }
            this.getDataContext = getDataContext;
            this.caller = caller;
            // organizationId is not checked for null; it is stamped on every event built by this
            // service.
            this.organizationId = organizationId;
            log.InfoFormat("Start MonitoringService");

            // Created before the task starts, so the token exists when the loop first reads it.
            processEventsCts = new CancellationTokenSource();
            // The loop runs on its own task; only cancellation ends it.
            Task.Factory.StartNew(() => ProcessEvents(processEventsCts.Token));
        }

        public void LogEvent(Action serverCall, PosEventType eventType, object additionalData, [System.Runtime.CompilerServices.CallerMemberName] string callerName = "")
        {
            // Adapts a void call to the generic overload with a dummy true result, so both
            // overloads share the timing and event logic.
            LogEvent(() => {serverCall(); return true;}, eventType, additionalData, callerName);
        }

        public T LogEvent<T>(Func<T> serverCall, PosEventType eventType, object additionalData, [System.Runtime.CompilerServices.CallerMemberName] string callerName = "")
        {
            // Taken before the call so the event records when the operation began, on the local
            // clock.
            var operationStartTime = DateTime.Now;
            T result;
            try
            {
                result = serverCall();
            }
            catch (Exception exception)
            {
                // If storing the error event throws, that exception propagates in place of the
                // call's own exception.
                OnErrorEvent(eventType, additionalData, callerName, operationStartTime, exception);
                // Rethrows with the original stack trace, so the caller sees the server failure
                // unchanged.
                throw;
            }
            try
            {
                OnSuccesEvent(eventType, additionalData, callerName, operationStartTime);
            }
            catch (Exception exception)
            {
                // The call succeeded: its result is returned even when its event cannot be stored.
                log.Error("Error while store pos event.", exception);
            }
            return result;
        }

        private void OnSuccesEvent(PosEventType eventType, object additionalData, string callerName, DateTime operationStartTime)
        {
            var storedEvent = PosEventConverter.BuildEvent(eventType, additionalData, callerName, operationStartTime, organizationId);
            using (var context = getDataContext())
            {
                context.AddPosEvent(storedEvent);
            }
        }

        private void OnErrorEvent(PosEventType eventType, object additionalData, string callerName, DateTime operationStartTime, Exception exception)
        {
            var storedEvent = PosEventConverter.BuildErrorEvent(
                eventType, 
                additionalData, 
                callerName, 
                operationStartTime, 
                organizationId, 
                exception);

            using (var context = getDataContext())
            {
                context.AddPosEvent(storedEvent);
            }
        }

        /// <summary>
        /// Cancellation during Task.Delay throws OperationCanceledException, which the outer catch
        /// swallows so the task ends without error.
        /// </summary>
        private async Task ProcessEvents(CancellationToken token)
        {
            log.Info("Processing events thread is started.");
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var hasError = false;
                    try
                    {
                        using (var context = getDataContext())
                        {
                            // Read once per pass; events stored while the pass runs wait for the
                            // next pass.
                            var storedEvents = context.LoadNotSendPosEvents().ToList();
                            var storedEventsSplit = storedEvents.SplitIntoBatches(RequestBatchSize).Select(b => b.ToArray());
                            foreach (var storedEventsBatch in storedEventsSplit)
                            {
                                var dtos = storedEventsBatch.Select(PosEventConverter.ConvertToDto).ToArray();
                                try
                                {
                                    // One server call per batch.
                                    var serverResponse = caller.Execute(service => service.LogEvents(dtos));
                                    if (serverResponse.ResultCode != "ok")
                                    {
                                        log.ErrorFormat("Server returns an error with message {0}", serverResponse.Message);
                                    }
                                }
                                catch (Exception exception)
                                {
                                    log.Error(@"Error while send pos events.");
                                    log.Error(exception);
                                    hasError = true;
                                    // Earlier batches of this pass are already removed; the failed
                                    // batch and all later ones stay stored and are retried on the
                                    // next pass, an hour later.
                                    break;
                                }

                                log.InfoFormat("Success send {0} events.", storedEventsBatch.Length);
                                // Reached whenever Execute did not throw, including a result code
                                // other than "ok", so such a batch is removed and not sent again.
                                context.RemovePosEvents(storedEventsBatch);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // A local storage or conversion error ends only this pass; the next one
                        // comes after the usual delay.
                        log.Error(@"Error while load or remove pos events.");
                        log.Error(exception);
                    }

                    if (hasError)
                    {
                        log.Error("Wait one hour.");
                        // Passing the token lets Dispose end the hour-long wait at once.
                        await Task.Delay(DefaultDelayOnException, token);
                    }
                    else
                    {
                        await Task.Delay(DefaultDelay, token);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Cancels the loop without awaiting its task; the token is not passed to Execute, so a
        /// send already under way is not interrupted.
        /// </summary>
        public void Dispose()
        {
            if (processEventsCts == null) return;
            processEventsCts.Cancel();
            processEventsCts.Dispose();
        }
    }
}
