// Stand-in for the loyalty service's contract assembly: promo code and keyword (promo action) contracts.
using System.Runtime.Serialization;

namespace jalneLio.Service.Contracts.Front.Data.PromoActions
{
    [DataContract]
    public class PromoCodeRequestResult
    {
        [DataMember] public string PromoCode { get; set; }
        [DataMember] public decimal BonusPercent { get; set; }
        [DataMember] public decimal MinOrderSumForBonus { get; set; }
        [DataMember] public decimal DiscountRatio { get; set; }

        /// <summary>
        /// Cheque footer markup to print, or null/empty for none.
        /// </summary>
        [DataMember] public string ChequeFooterXml { get; set; }
    }

    /// <summary>
    /// Outcome of a keyword activation. The plug-in uses both Success and Successful (and NotValid
    /// only next to Successful); they are distinct values here.
    /// </summary>
    [DataContract]
    public enum KeywordActivationStatus
    {
        [EnumMember] NotValid,
        [EnumMember] Success,
        [EnumMember] Successful,
        [EnumMember] CardNotFound,
        [EnumMember] KeywordNotFound,
        [EnumMember] KeywordAlreadyUsedByOtherCard,
        [EnumMember] PromoActionAlreadyUsed,
        [EnumMember] LowOrderSum,
        [EnumMember] PromoDishChoose,
        [EnumMember] HasFreeAvailableProducts
    }

    [DataContract]
    public class KeywordActivationResult
    {
        [DataMember] public KeywordActivationStatus Status { get; set; }
        [DataMember] public string Keyword { get; set; }

        /// <summary>
        /// Only written to the log by the plug-in.
        /// </summary>
        [DataMember] public string PromoActionType { get; set; }

        [DataMember] public JalneLioCardInfo CardInfo { get; set; }
        [DataMember] public string FreeProductName { get; set; }
        [DataMember] public decimal FreeProductSum { get; set; }
        [DataMember] public decimal MinOrderSum { get; set; }

        /// <summary>
        /// Product codes the guest may choose a free product from.
        /// </summary>
        [DataMember] public string[] PromoDishesCodes { get; set; }
    }
}
