/*
 * Serializable request payload that carries only an order number.
 */
using System.Runtime.Serialization;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    [DataContract]
    public sealed class RequestAdditionalInformation
    {
        [DataMember]
        public int OrderNumber { get; set; }
    }
}
