// Stand-in for the loyalty service's contract assembly: the POS server's configuration service and its fault.
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using jalneLio.Pos.Contracts.Data;
using jalneLio.Pos.Contracts.Exceptions;

namespace jalneLio.Pos.Contracts.Services
{
    /// <summary>
    /// Configuration service of the POS server that relays IJalneLioService calls.
    /// </summary>
    [ServiceContract]
    public interface IJalneLioPosConfigurationService
    {
        [OperationContract]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        void Ping();

        [OperationContract]
        [FaultContract(typeof(JalneLioPosServiceFault))]
        void UpdateSettings(JalneLioPosSettings settings);
    }
}

namespace jalneLio.Pos.Contracts.Data
{
    /// <summary>
    /// Connection settings the plug-in pushes to the POS server: how to reach the loyalty service
    /// and with which credentials. RmsVersion is the plug-in assembly's version.
    /// </summary>
    [DataContract]
    public class JalneLioPosSettings
    {
        [DataMember] public string OrganizationId { get; set; }
        [DataMember] public string UserName { get; set; }
        [DataMember] public string Password { get; set; }
        [DataMember] public string MainServerHost { get; set; }
        [DataMember] public TimeSpan? FrontTimeout { get; set; }
        [DataMember] public string RmsVersion { get; set; }
    }
}

namespace jalneLio.Pos.Contracts.Exceptions
{
    /// <summary>
    /// Detail of a fault raised by the POS server itself; the plug-in shows the fault's reason
    /// text and logs Message.
    /// </summary>
    [DataContract]
    public class JalneLioPosServiceFault
    {
        [DataMember] public string Message { get; set; }
    }
}
