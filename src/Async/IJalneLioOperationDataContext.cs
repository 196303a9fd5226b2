using System;
using System.Collections.Generic;

using Brarovo.Framework.Data;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.PaymentSystem.jalneLio.Monitoring;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Async
{
    /// <summary>
    /// Defines workflow methods for unsent jalneLio commands.
    /// Commands needs to be send to jalneLio when payment system is turning on or can be send to jalneLio 
    /// from now on. 
    /// </summary>
    public interface IJalneLioOperationDataContext : IDisposable
    {
        /// <summary>
        /// Put new request to queue
        /// </summary>
        /// <param name="request">request to put</param>
        void ScheduleNewRequest(IJalneLioRequest request);

        /// <summary>
        /// Serializes request to xml immediately (usually used for tests)
        /// </summary>
        /// <param name="request">request to materialize</param>
        void MaterializeRequest(IJalneLioRequest request);

        /// <summary>
        /// Update request (may be after it has been serialized)
        /// </summary>
        /// <param name="request">request to update</param>
        void UpdateRequest(IJalneLioRequest request);

        /// <summary>
        /// Puts response to queue
        /// </summary>
        /// <param name="response">Response to put</param>
        void AddResponse(JalneLioResponse response);

        /// <summary>
        /// Load all NOT completed methods for corresponding server
        /// </summary>
        /// <returns>All found requests</returns>
        IEnumerable<IJalneLioRequest> LoadAllNotCompletedRequests();

        /// <summary>
        /// Checks whether method must wait until previous operation will be completed
        /// </summary>
        /// <returns>whether wait for operation to complete is needed</returns>
        bool IsNotEmptyAndAllRequestsAreCompleted();

        /// <summary>
        /// Events are read here and deleted through RemovePosEvents once they are sent.
        /// </summary>
        List<StoredPosEvent> LoadNotSendPosEvents();

        /// <summary>
        /// Called after a successful send so the same events are not sent twice.
        /// </summary>
        void RemovePosEvents(IEnumerable<StoredPosEvent> posEvents);

        void AddPosEvent(StoredPosEvent posEvent);
    }
}
