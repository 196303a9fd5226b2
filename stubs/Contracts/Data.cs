// Stand-in for the loyalty service's contract assembly: the data contracts of jalneLio.Service.Contracts.Front.Data.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using jalneLio.Service.Contracts.Front.Data.CardMask;
using jalneLio.Service.Contracts.Front.Data.Discounts;
using jalneLio.Service.Contracts.Front.Data.Orders;
using jalneLio.Service.Contracts.Front.Data.Users;

namespace jalneLio.Service.Contracts.Front.Data
{
    /// <summary>
    /// Kind of a guest identifier. These are all the names the plug-in uses; several of them mean
    /// much the same thing (Phone / PhoneNumber / CellPhone, MagneticCard / Magnetic / CardTrack2 /
    /// CardNumber / Card / RegularCard, Qr / QrCode), but each is a value of its own. Default comes
    /// first so that it is the value of an unset field.
    /// </summary>
    [DataContract]
    public enum JalneLioExternalIdType
    {
        [EnumMember] Default,
        [EnumMember] Phone,
        [EnumMember] PhoneNumber,
        [EnumMember] CellPhone,
        [EnumMember] Card,
        [EnumMember] CardNumber,
        [EnumMember] CardTrack2,
        [EnumMember] MagneticCard,
        [EnumMember] Magnetic,
        [EnumMember] RegularCard,
        [EnumMember] DiscountCard,
        [EnumMember] Barcode,
        [EnumMember] Barcode8,
        [EnumMember] BarcodeNumpad,
        [EnumMember] Qr,
        [EnumMember] QrCode,
        [EnumMember] LpcSticker,
        [EnumMember] Wallet,
        [EnumMember] UID,
        [EnumMember] Other,
        [EnumMember] Manual
    }

    /// <summary>
    /// Where the service looks for a guest by the number given to it.
    /// </summary>
    [DataContract]
    public enum UserSearchScope
    {
        [EnumMember] Auto,
        [EnumMember] PaymentSystem,
        [EnumMember] CardNumber,
        [EnumMember] PhoneNumber,
        [EnumMember] RegisteredUserPhoneNumber,
        [EnumMember] ByPhoneOnly,
        [EnumMember] ByLogin,
        [EnumMember] ByEmail,
        [EnumMember] Qr,
        [EnumMember] BarcodeString,
        [EnumMember] BarcodeNumpad,
        [EnumMember] ExternalCardInput
    }

    [DataContract]
    public enum JalneLioOrderType
    {
        [EnumMember] Order,
        [EnumMember] FastFoodOrder,
        [EnumMember] Banquet,
        [EnumMember] Delivery
    }

    [DataContract]
    public enum DeliveryType
    {
        [EnumMember] Delivery,
        [EnumMember] SelfService
    }

    /// <summary>
    /// Type of the card's discount program. The plug-in names only Auxiliary and treats every
    /// other type as a percent discount; Conventional (the plug-in's word for "any other type")
    /// is there so that such a discount can be sent at all.
    /// </summary>
    [DataContract]
    public enum DiscountType
    {
        [EnumMember] Conventional,
        [EnumMember] Auxiliary
    }

    /// <summary>
    /// The plug-in only names this type (as the type of a field it never fills), no value of it.
    /// </summary>
    [DataContract]
    public enum JalneLioUserSex
    {
    }

    /// <summary>
    /// An order as sent to the service. Ids are strings holding a Guid ("D" format).
    /// </summary>
    [DataContract]
    public class JalneLioOrderInfo
    {
        [DataMember] public string OrganizationExternalId { get; set; }
        [DataMember] public Guid TerminalId { get; set; }
        [DataMember] public string OperatorName { get; set; }
        [DataMember] public string OrderId { get; set; }
        [DataMember] public string ParentOrderId { get; set; }
        [DataMember] public int Number { get; set; }
        [DataMember] public JalneLioOrderType OrderType { get; set; }
        [DataMember] public decimal FullSum { get; set; }
        [DataMember] public decimal Sum { get; set; }
        [DataMember] public decimal PrepaySum { get; set; }
        [DataMember] public List<JalneLioOrderItem> Items { get; set; }
        [DataMember] public string RestarauntSectionName { get; set; }
        [DataMember] public int TableNumber { get; set; }
        [DataMember] public int? FiscalChequeNumber { get; set; }
        [DataMember] public int GuestsCount { get; set; }
        [DataMember] public string WaiterName { get; set; }
        [DataMember] public string CashierName { get; set; }
        [DataMember] public DateTime OpenTime { get; set; }
        [DataMember] public DateTime? PrechequeTime { get; set; }
        [DataMember] public DateTime? CloseTime { get; set; }
        [DataMember] public string LegalEntityCode { get; set; }
        [DataMember] public Delivery Delivery { get; set; }
    }

    /// <summary>
    /// An order together with the guest's card and the payment or bonus in question; the plug-in
    /// fills the order part through the same code as JalneLioOrderInfo.
    /// </summary>
    [DataContract]
    public class JalneLioRequestInfo : JalneLioOrderInfo
    {
        [DataMember] public string CardExternalId { get; set; }
        [DataMember] public JalneLioExternalIdType CardExternalIdType { get; set; }
        [DataMember] public string PaymentTypeCode { get; set; }
        [DataMember] public string PromoCode { get; set; }
        [DataMember] public Guid ExternalTransactionId { get; set; }
        [DataMember] public Guid WalletId { get; set; }

        /// <summary>
        /// JSON array of FrontDiscountInfo.
        /// </summary>
        [DataMember] public string DiscountsInfo { get; set; }
    }

    [DataContract]
    public class JalneLioOrderItem
    {
        [DataMember] public Guid Id { get; set; }
        [DataMember] public string ProductCode { get; set; }
        [DataMember] public string ProductName { get; set; }
        [DataMember] public string ProductCategory { get; set; }
        [DataMember] public decimal Amount { get; set; }
        [DataMember] public decimal FixedPrice { get; set; }
        [DataMember] public decimal Sum { get; set; }
        [DataMember] public decimal SumAfterDiscount { get; set; }
        [DataMember] public decimal Discount { get; set; }
        [DataMember] public decimal Extracharge { get; set; }

        /// <summary>
        /// Null when the plug-in does not know.
        /// </summary>
        [DataMember] public bool? CanBePayedWithJalneLio { get; set; }

        [DataMember] public string Comment { get; set; }
        [DataMember] public DateTime? PrintTime { get; set; }
    }

    [DataContract]
    public class Delivery
    {
        [DataMember] public Guid ExternalId { get; set; }
        [DataMember] public DeliveryType DeliveryType { get; set; }
        [DataMember] public DateTime DeliveryDate { get; set; }
        [DataMember] public string SourceKey { get; set; }
        [DataMember] public string MarketingSource { get; set; }
        [DataMember] public Street AddressStreet { get; set; }
        [DataMember] public City AddressCity { get; set; }
        [DataMember] public Region AddressRegion { get; set; }
        [DataMember] public string AddressHouse { get; set; }
        [DataMember] public string AddressBuilding { get; set; }
        [DataMember] public string AddressFlat { get; set; }
        [DataMember] public string Entrance { get; set; }
        [DataMember] public string Floor { get; set; }
        [DataMember] public string Doorphone { get; set; }
    }

    [DataContract]
    public class Street
    {
        [DataMember] public Guid Id { get; set; }
        [DataMember] public string Name { get; set; }
    }

    [DataContract]
    public class City
    {
        [DataMember] public Guid Id { get; set; }
        [DataMember] public string Name { get; set; }
    }

    [DataContract]
    public class Region
    {
        [DataMember] public Guid Id { get; set; }
        [DataMember] public string Name { get; set; }
    }

    /// <summary>
    /// One applied discount of an order; the plug-in sends an array of these as JSON in
    /// JalneLioRequestInfo.DiscountsInfo.
    /// </summary>
    [DataContract]
    public class FrontDiscountInfo
    {
        [DataMember] public string DiscountTypeName { get; set; }
        [DataMember] public decimal Sum { get; set; }
    }

    [DataContract]
    public class JalneLioAbortRequestInfo
    {
        [DataMember] public string OrganizationExternalId { get; set; }
        [DataMember] public string OrderId { get; set; }
    }

    [DataContract]
    public class JalneLioUnbindOrderRequestInfo
    {
        [DataMember] public string OrganizationExternalId { get; set; }
        [DataMember] public string OrderId { get; set; }
    }

    [DataContract]
    public class JalneLioPingRequestInfo
    {
    }

    [DataContract]
    public class JalneLioExternalIdBindingRequest
    {
        [DataMember] public string OrganizationExternalId { get; set; }
        [DataMember] public string ExternalId { get; set; }
        [DataMember] public JalneLioExternalIdType ExternalIdType { get; set; }
        [DataMember] public string PhoneNumber { get; set; }
    }

    /// <summary>
    /// What the service knows about a guest's card, answered to authorization, discount and order
    /// update calls.
    /// </summary>
    [DataContract]
    public class JalneLioCardInfo
    {
        [DataMember] public string CardExternalId { get; set; }
        [DataMember] public JalneLioExternalIdType CardExternalIdType { get; set; }
        [DataMember] public decimal CurrentBalance { get; set; }
        [DataMember] public string OrderId { get; set; }
        [DataMember] public decimal OrderSum { get; set; }
        [DataMember] public decimal OrderSumToPay { get; set; }
        [DataMember] public decimal PaymentSum { get; set; }
        [DataMember] public decimal? MaxPaymentSum { get; set; }
        [DataMember] public decimal MaxPaymentPercent { get; set; }
        [DataMember] public decimal RequiredChequeSum { get; set; }
        [DataMember] public decimal MinBalanceForPayment { get; set; }
        [DataMember] public bool AllowPaymentWithoutPhoto { get; set; }
        [DataMember] public bool HidePayBonusesConfirmationDialog { get; set; }
        [DataMember] public bool IsPaymentDisabled { get; set; }
        [DataMember] public decimal BonusPercent { get; set; }
        [DataMember] public decimal BonusSum { get; set; }
        [DataMember] public decimal FreeProductsSum { get; set; }
        [DataMember] public string PrintableComment { get; set; }
        [DataMember] public string PromoCode { get; set; }
        [DataMember] public JalneLioUserData UserData { get; set; }
        [DataMember] public CardDiscountInfo DiscountInfo { get; set; }

        /// <summary>
        /// Discount per order item id.
        /// </summary>
        [DataMember] public Dictionary<Guid, ProductDiscountInfo> ProductDiscounts { get; set; }

        [DataMember] public DiscountMarketingCampaignInfo[] DiscountMarketingCampaigns { get; set; }
        [DataMember] public OrderPaymentItem[] PaymentItems { get; set; }
        [DataMember] public string[] DiscountCodes { get; set; }
    }

    [DataContract]
    public class JalneLioUserData
    {
        [DataMember] public string FullName { get; set; }
        [DataMember] public DateTime? Birthday { get; set; }
        [DataMember] public DateTime? FirstVisit { get; set; }
        [DataMember] public int? VisitsCount { get; set; }
        [DataMember] public bool HasPhoto { get; set; }
        [DataMember] public Guid LoginEntryId { get; set; }
    }

    [DataContract]
    public class JalneLioUserPhoto
    {
        /// <summary>
        /// Encoded image (anything BitmapImage can read).
        /// </summary>
        [DataMember] public byte[] Photo { get; set; }
    }

    /// <summary>
    /// Answer to payment, bonus, refill, abort and paid-order calls.
    /// </summary>
    [DataContract]
    public class JalneLioOperationResult
    {
        [DataMember] public Guid OperationId { get; set; }
        [DataMember] public decimal OperationSum { get; set; }
        [DataMember] public string CardExternalId { get; set; }
        [DataMember] public JalneLioExternalIdType CardExternalIdType { get; set; }
        [DataMember] public decimal CurrentBalance { get; set; }
        [DataMember] public decimal BonusPercent { get; set; }

        /// <summary>
        /// Cheque footer markup to print, or null/empty for none.
        /// </summary>
        [DataMember] public string ChequeFooterXml { get; set; }
    }

    /// <summary>
    /// Card details of a payment made with an outside card.
    /// </summary>
    [DataContract]
    public class ExternalCardInformation
    {
        [DataMember] public string CardNumber { get; set; }
        [DataMember] public string CardOwnerCompany { get; set; }
        [DataMember] public string CardType { get; set; }
    }

    [DataContract]
    public class UserWallet
    {
        [DataMember] public Guid Id { get; set; }
        [DataMember] public decimal Balance { get; set; }
        [DataMember] public Wallet Wallet { get; set; }
    }

    [DataContract]
    public class FrontSettings
    {
        [DataMember] public int MinDenominationForChange { get; set; }
        [DataMember] public bool SuggestReplenishForChange { get; set; }
        [DataMember] public TimeSpan PromoCodeLifetime { get; set; }
        [DataMember] public string BarcodePrefix { get; set; }
        [DataMember] public CardMaskInfo[] CardMasks { get; set; }
    }

    [DataContract]
    public class DeliverySettings
    {
        [DataMember] public bool AuthorizationByClientEnabled { get; set; }
    }

    [DataContract]
    public class FrontSelfDiagnosticInfo
    {
        [DataMember] public string OrganizationExternalId { get; set; }
        [DataMember] public string CrmOrganizationId { get; set; }
        [DataMember] public string ComputerName { get; set; }
        [DataMember] public bool IsMainCash { get; set; }
        [DataMember] public DateTime StatisticDate { get; set; }
        [DataMember] public int NotRecivedPrechequePromoCodeCount { get; set; }
        [DataMember] public int PaidOrdersCount { get; set; }
        [DataMember] public int PingErrorsCount { get; set; }
        [DataMember] public decimal SumForBonus { get; set; }
        [DataMember] public int QueueSize { get; set; }
    }

    [DataContract]
    public class OrderDividedByCashRegistersInfo
    {
        [DataMember] public Guid ExternalOrderId { get; set; }
        [DataMember] public OrderDividedByCashRegistersGeneratedOrder[] GeneratedOrders { get; set; }
    }

    [DataContract]
    public class OrderDividedByCashRegistersGeneratedOrder
    {
        [DataMember] public Guid ExternalOrderId { get; set; }
    }

    /// <summary>
    /// A monitoring record of one call made by the plug-in, sent in batches to LogEvents.
    /// </summary>
    [DataContract]
    public class PosEvent
    {
        [DataMember] public string EventType { get; set; }
        [DataMember] public string EventScope { get; set; }
        [DataMember] public string EventSource { get; set; }
        [DataMember] public DateTime TimeStamp { get; set; }

        /// <summary>
        /// Milliseconds.
        /// </summary>
        [DataMember] public long? Duration { get; set; }

        [DataMember] public string SourceMethodName { get; set; }
        [DataMember] public string OsType { get; set; }
        [DataMember] public string OsVersion { get; set; }
        [DataMember] public string CashVersion { get; set; }
        [DataMember] public string OrderId { get; set; }
        [DataMember] public string ExternalId { get; set; }
        [DataMember] public int ErrorCode { get; set; }
        [DataMember] public string StackInfo { get; set; }
        [DataMember] public string Message { get; set; }
    }
}
