// Stand-in for the loyalty service's contract assembly: parts of the card info (discounts, payments) and the card masks of the front settings.
using System.Runtime.Serialization;

namespace jalneLio.Service.Contracts.Front.Data.Discounts
{
    /// <summary>
    /// The card's discount program (JalneLioCardInfo.DiscountInfo). Ratio is a fraction: 0.15 is
    /// 15 %. The plug-in never names this type.
    /// </summary>
    [DataContract]
    public class CardDiscountInfo
    {
        [DataMember] public DiscountType Type { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public decimal Ratio { get; set; }
        [DataMember] public decimal Sum { get; set; }
    }

    /// <summary>
    /// Discount on one order item (value of JalneLioCardInfo.ProductDiscounts).
    /// </summary>
    [DataContract]
    public class ProductDiscountInfo
    {
        [DataMember] public decimal Discount { get; set; }
        [DataMember] public decimal Amount { get; set; }
    }

    /// <summary>
    /// A marketing campaign that gave the order a discount. The plug-in never names this type.
    /// </summary>
    [DataContract]
    public class DiscountMarketingCampaignInfo
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public decimal TotalDiscount { get; set; }
        [DataMember] public string BillComment { get; set; }
        [DataMember] public DiscountMarketingCampaignOperationInfo[] Operations { get; set; }
    }

    /// <summary>
    /// One discount step of a campaign; Name is the product name it applies to.
    /// </summary>
    [DataContract]
    public class DiscountMarketingCampaignOperationInfo
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public decimal Discount { get; set; }
        [DataMember] public string Comment { get; set; }
    }
}

namespace jalneLio.Service.Contracts.Front.Data.Orders
{
    /// <summary>
    /// A payment on the order reported with the card info (JalneLioCardInfo.PaymentItems). The
    /// plug-in never names this type.
    /// </summary>
    [DataContract]
    public class OrderPaymentItem
    {
        [DataMember] public string PaymentTypeCode { get; set; }
        [DataMember] public decimal Sum { get; set; }
        [DataMember] public bool IsReceived { get; set; }
        [DataMember] public ExternalCardInformation ExternalCardInformation { get; set; }
    }
}

namespace jalneLio.Service.Contracts.Front.Data.CardMask
{
    [DataContract]
    public enum CardMaskInfoType
    {
        [EnumMember] Bonus,
        [EnumMember] DiscountCard,
        [EnumMember] GiftCard,
        [EnumMember] Plastek,
        [EnumMember] Evtazo,
        [EnumMember] CardBarcodeMask
    }

    /// <summary>
    /// A card number mask from the front settings.
    /// </summary>
    [DataContract]
    public class CardMaskInfo
    {
        [DataMember] public CardMaskInfoType MaskType { get; set; }
        [DataMember] public string CardNumberMask { get; set; }
    }
}
