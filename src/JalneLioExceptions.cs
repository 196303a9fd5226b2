/*
 * Defines the plugin's exception types and an error record. JalneLioConfigurationException derives
 * from JalneLioException, so handlers that catch the base also catch configuration errors, and
 * both can carry a service fault reason set after construction. ErrorDescription pairs such a
 * reason with separate texts for the log and for the user.
 */
using System;

using Brarovo.Framework.Common;

using jalneLio.Service.Contracts.Front.Exceptions;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    [Serializable]
    internal class JalneLioException : BrarovoException
    {
        public JalneLioFaultReason FaultReason { get; set; }

        public JalneLioException()
        {
        }

        public JalneLioException(string message)
            : base(message)
        {
        }

        public JalneLioException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    internal sealed class JalneLioConfigurationException : JalneLioException
    {
        public JalneLioConfigurationException()
        {
        }

        public JalneLioConfigurationException(string message)
            : base(message)
        {
        }

        public JalneLioConfigurationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    internal sealed class ErrorDescription
    {
        public JalneLioFaultReason FaultReason { get; set; }

        public string ErrorForLog { get; set; }

        public string ErrorForUser { get; set; }
    }
}
