using System;
using System.Threading;

using Brarovo.Framework.Data;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Async
{
    public enum JalneLioOperationType
    {
        /// <summary>
        /// Zero is the default value, so an operation type that was never set reads as Unknown.
        /// </summary>
        Unknown = 0,
        Empty,
        UpdateOrder,
        CancelOrder,
        AddBonus,
        RegisterPaidOrder,
        UnbindOrder,
        CancelPayment,
    }

    /// <summary>
    /// Pending operation - a instance of jalneLio command with cash-related data.
    /// </summary>
    public interface IJalneLioRequest : IStoredAsXml
    {
        /// <summary>
        /// Serialized command instance
        /// </summary>
        string Xml { get; }
        /// <summary>
        /// Id of order encapsulated into command (to filter commands)
        /// </summary>
        Guid OrderId { get; }

        string RequestAdditionalInformation { get; }

        RequestAdditionalInformation GetRequestAdditionalInformation();

        JalneLioOperationType OperationType { get; }

        DateTime RequestTime { get; }

        bool Completed { get; set; }

        /// <summary>
        /// Marks a request that a caller waits on; TryCancelWaiters cancels the token source set
        /// for it.
        /// </summary>
        bool IsWaitTask { get; }

        /// <summary>
        /// The token source is cancelled by TryCancelWaiters.
        /// </summary>
        void SetWaitResponseTokenSource(CancellationTokenSource cancellationTokenSource);

        void TryCancelWaiters();
    }

    public enum ProcessOperationRules
    {
        /// <summary>
        /// The request is held until every earlier request has completed.
        /// </summary>
        WaitForAllPreviousCompleted,
        /// <summary>
        /// Earlier pending requests of the same operation type are dropped, so only the latest one
        /// is sent.
        /// </summary>
        RemoveAllPreviousWithSameType,
    }
}
