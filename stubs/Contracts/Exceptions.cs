// Stand-in for the loyalty service's contract assembly: the fault details of the front service.
using System.Runtime.Serialization;

namespace jalneLio.Service.Contracts.Front.Exceptions
{
    /// <summary>
    /// Reason carried by a JalneLioServiceFault: the values the plug-in names. They are numbered
    /// from 1, so 0 (the FaultReason of a plug-in exception that came from no fault) is none of
    /// them; a fault sent over the wire must carry one of these.
    /// </summary>
    [DataContract]
    public enum JalneLioFaultReason
    {
        [EnumMember] JalneLioCardNotFound = 1,
        [EnumMember] FaultReasonUserNotFoundByPhone = 2,
        [EnumMember] JalneLioNotActivated = 3,
        [EnumMember] InsufficientFunds = 4,
        [EnumMember] UnsupportedFrontVersion = 5,
        [EnumMember] BarcodeOperationsProhibited = 6,
        [EnumMember] JalneLioOperatorNotAuthorized = 7,
        [EnumMember] JalneLioCannotFinalizeNonFinalizablePayment = 8,
        [EnumMember] OrderForCancelPaymentAlreadyBoundToOtherClient = 9,
        [EnumMember] BraratroCardIsDisabled = 10,
        [EnumMember] TotalValidationResultInvalidDiscount = 11
    }

    /// <summary>
    /// Detail of FaultException&lt;JalneLioServiceFault&gt;: the plug-in keeps FaultReason and
    /// logs Message next to the fault's reason text.
    /// </summary>
    [DataContract]
    public class JalneLioServiceFault
    {
        [DataMember] public JalneLioFaultReason FaultReason { get; set; }
        [DataMember] public string Message { get; set; }
    }

    /// <summary>
    /// Detail of a fault saying the card's balance is below its issue level; the plug-in builds
    /// the cashier's message from the two sums.
    /// </summary>
    [DataContract]
    public class JalneLioServiceCardIssueLevelFault
    {
        [DataMember] public decimal UserBalance { get; set; }
        [DataMember] public decimal CardIssueLevel { get; set; }
    }
}
