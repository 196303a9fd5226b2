// Stand-in for the loyalty service's contract assembly: guest registration and payment-limit contracts, and the wallet description.
using System;
using System.Runtime.Serialization;

namespace jalneLio.Service.Contracts.Front.Data.Guests
{
    [DataContract]
    public class CreateUserRequest
    {
        [DataMember] public string ExternalId { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string SurName { get; set; }
        [DataMember] public string MainPhone { get; set; }
        [DataMember] public string[] Phones { get; set; }
        [DataMember] public string Email { get; set; }
        [DataMember] public string Comment { get; set; }
    }

    [DataContract]
    public class CreateUserResult
    {
        [DataMember] public Guid LoginEntryId { get; set; }
    }

    /// <summary>
    /// Kind of UserId in a JalneLioMaxPaymentRequest. MaxPaymentRequestUserIdTypeJalneLioCardExternalId
    /// is spelled as the plug-in spells it.
    /// </summary>
    [DataContract]
    public enum MaxPaymentRequestUserIdType
    {
        [EnumMember] MaxPaymentRequestUserIdTypeJalneLioCardExternalId,
        [EnumMember] PhoneNumber,
        [EnumMember] CardNumber,
        [EnumMember] Qr,
        [EnumMember] BarcodeString
    }

    /// <summary>
    /// Asks whether the guest may pay SumToPay of an order of OrderFullSum; the service answers
    /// with a fault when not.
    /// </summary>
    [DataContract]
    public class JalneLioMaxPaymentRequest
    {
        [DataMember] public string JalneLioOrganizationId { get; set; }
        [DataMember] public string UserId { get; set; }
        [DataMember] public MaxPaymentRequestUserIdType UserIdType { get; set; }
        [DataMember] public decimal OrderFullSum { get; set; }
        [DataMember] public decimal SumToPay { get; set; }
    }

    [DataContract]
    public class JalneLioMaxPaymentResult
    {
        [DataMember] public string UserId { get; set; }
        [DataMember] public JalneLioExternalIdType JalneLioExternalIdType { get; set; }
        [DataMember] public MaxPaymentRequestUserIdType FoundByUserIdType { get; set; }
    }
}

namespace jalneLio.Service.Contracts.Front.Data.Users
{
    /// <summary>
    /// The wallet a UserWallet holds money in. The plug-in never names this type.
    /// </summary>
    [DataContract]
    public class Wallet
    {
        [DataMember] public string Name { get; set; }
    }
}
