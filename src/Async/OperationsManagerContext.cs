/*
 * Holds the settings and callbacks OperationsManager reads: an availability check, the service
 * caller, timer and pause periods, the wait timeout, and a factory for data contexts opened per
 * use.
 */
using System;
using jalneLio.Service.Contracts.Front;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Async
{
    #region OperationsManagerContext

    public sealed class OperationsManagerContext
    {
        public Func<bool> IsServiceAvailable { get; set; }
        public IJalneLioCaller Caller { get; set; }
        public TimeSpan CheckTimerPeriod { get; set; }
        public TimeSpan PauseBetweenChains { get; set; }
        public TimeSpan PauseOnError { get; set; }
        public TimeSpan SyncWaitTimeout { get; set; }
        public Func<IJalneLioOperationDataContext> GetDataContext { get; set; }
    }
    #endregion
}
