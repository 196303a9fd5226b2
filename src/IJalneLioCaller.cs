using System;
using jalneLio.Service.Contracts.Front;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    /// <summary>
    /// This interface should be used to send requests to jalneLio to all clients
    /// </summary>
    public interface IJalneLioCaller
    {
        /// <summary>
        /// Used for commands without a result; requestAdditionalInformation is attached to the
        /// call.
        /// </summary>
        void ExecuteAction(Action<IJalneLioService> action, RequestAdditionalInformation requestAdditionalInformation);

        /// <summary>
        /// Returns what the given function returns from the service.
        /// </summary>
        T Execute<T>(Func<IJalneLioService, T> func, RequestAdditionalInformation requestAdditionalInformation);

        /// <summary>
        /// Returns what the given function returns from the service, optionally in a transaction.
        /// </summary>
        T Execute<T>(Func<IJalneLioService, T> func, bool executeTransacted = false, RequestAdditionalInformation requestAdditionalInformation = null);
    }
}
