#pragma warning disable 1591

namespace Brarovo.Front.Localization.Resources {    
    
    /// <summary>
    /// Being static, the class cannot be instantiated or inherited; callers read the properties
    /// through the class name, and its only state is the Localizer field declared at the end.
    /// </summary>
    public static class JalneLioLocalResources {

        /// <summary>
        /// Each property here is get-only and has no backing field, so its text is never kept in
        /// this class; two reads of the same property make two separate lookups, and callers that
        /// need a stable value should hold the returned string themselves.
        /// </summary>
        public static string ActivationCode {
            get {
                // The string literal, not the property name, is what reaches the lookup; renaming
                // the property leaves the key unchanged, while editing the literal changes which
                // resource entry is read.
                return Localizer.GetStringFromResources("ActivationCode");
            }
        }
        
        public static string ActivationProductNotDefined {
            get {
                return Localizer.GetStringFromResources("ActivationProductNotDefined");
            }
        }
        
        /// <summary>
        /// Because each literal repeats its property name exactly, letter case included, a text
        /// search for a property name finds both the property and the resource key it reads.
        /// </summary>
        public static string BindingPhoneAndCardNumber {
            get {
                return Localizer.GetStringFromResources("BindingPhoneAndCardNumber");
            }
        }
        
        /// <summary>
        /// The key literal is spelled exactly as written here; correcting the spelling in the
        /// literal alone would make the lookup ask for a key the resources may not contain, so the
        /// literal and the resource entry change together or not at all.
        /// </summary>
        public static string CardWasSuccessfullyBinded {
            get {
                return Localizer.GetStringFromResources("CardWasSuccessfullyBinded");
            }
        }
        
        /// <summary>
        /// Returned unchanged like every other entry; the getter takes no arguments, so any values
        /// meant to go into this template are inserted by the caller after reading it.
        /// </summary>
        public static string ConnectionFailedErrorTemplate {
            get {
                return Localizer.GetStringFromResources("ConnectionFailedErrorTemplate");
            }
        }
        
        public static string ActivationCodeWasSent {
            get {
                return Localizer.GetStringFromResources("ActivationCodeWasSent");
            }
        }
        
        /// <summary>
        /// EnterActivationCode and EnterActivationCodeHelp below are separate keys; the Help text
        /// is not derived from the main one, so each needs its own entry in every language the
        /// resources cover.
        /// </summary>
        public static string EnterActivationCode {
            get {
                return Localizer.GetStringFromResources("EnterActivationCode");
            }
        }
        
        public static string EnterActivationCodeHelp {
            get {
                return Localizer.GetStringFromResources("EnterActivationCodeHelp");
            }
        }
        
        public static string JalneLio {
            get {
                return Localizer.GetStringFromResources("JalneLio");
            }
        }
        
        public static string JalneLioAdd {
            get {
                return Localizer.GetStringFromResources("JalneLioAdd");
            }
        }
        
        public static string JalneLioCardNotFound {
            get {
                return Localizer.GetStringFromResources("JalneLioCardNotFound");
            }
        }
        
        public static string JalneLioIsNotConfigured {
            get {
                return Localizer.GetStringFromResources("JalneLioIsNotConfigured");
            }
        }
        
        public static string JalneLioSlideCardHelp {
            get {
                return Localizer.GetStringFromResources("JalneLioSlideCardHelp");
            }
        }
        
        public static string Operations {
            get {
                return Localizer.GetStringFromResources("Operations");
            }
        }
        
        public static string Replenishment {
            get {
                return Localizer.GetStringFromResources("Replenishment");
            }
        }
        
        public static string ReplenishmentProductNotDefined {
            get {
                return Localizer.GetStringFromResources("ReplenishmentProductNotDefined");
            }
        }
        
        public static string RequestActivationCode {
            get {
                return Localizer.GetStringFromResources("RequestActivationCode");
            }
        }
        
        public static string RequestingJalneLioCardInfo {
            get {
                return Localizer.GetStringFromResources("RequestingJalneLioCardInfo");
            }
        }
        
        /// <summary>
        /// ServiceFailedErrorTemplate and UnknownServiceFailedError further down are independent
        /// lookups; neither getter falls back to the other when its own text is empty, so a caller
        /// choosing between them must make that choice itself.
        /// </summary>
        public static string ServiceFailedErrorTemplate {
            get {
                return Localizer.GetStringFromResources("ServiceFailedErrorTemplate");
            }
        }
        
        public static string ServiceTimeoutError {
            get {
                return Localizer.GetStringFromResources("ServiceTimeoutError");
            }
        }
        
        public static string SlideJalneLioCard {
            get {
                return Localizer.GetStringFromResources("SlideJalneLioCard");
            }
        }
        
        public static string SlideJalneLioCardAndEnterPhoneNumber {
            get {
                return Localizer.GetStringFromResources("SlideJalneLioCardAndEnterPhoneNumber");
            }
        }
        
        public static string SlideJalneLioCardAndEnterReplenishmentSum {
            get {
                return Localizer.GetStringFromResources("SlideJalneLioCardAndEnterReplenishmentSum");
            }
        }
        
        public static string UnknownExceptionError {
            get {
                return Localizer.GetStringFromResources("UnknownExceptionError");
            }
        }
        
        public static string UnknownServiceFailedError {
            get {
                return Localizer.GetStringFromResources("UnknownServiceFailedError");
            }
        }
        
        public static string JalneLioCardNotEntered {
            get {
                return Localizer.GetStringFromResources("JalneLioCardNotEntered");
            }
        }
        
        public static string JalneLioCardPaymentRequest {
            get {
                return Localizer.GetStringFromResources("JalneLioCardPaymentRequest");
            }
        }
        
        public static string InsufficientFunds {
            get {
                return Localizer.GetStringFromResources("InsufficientFunds");
            }
        }
        
        /// <summary>
        /// As with CardWasSuccessfullyBinded, the literal keeps the exact spelling of the property;
        /// a rename touching only this literal would stop it matching its resource entry.
        /// </summary>
        public static string MoreThanAlloweMaxPaymentPercent {
            get {
                return Localizer.GetStringFromResources("MoreThanAlloweMaxPaymentPercent");
            }
        }
        
        public static string UnableToPayOrderWithJalneLio {
            get {
                return Localizer.GetStringFromResources("UnableToPayOrderWithJalneLio");
            }
        }
        
        public static string UnableToPayBalanceIsLessThanMinLevel {
            get {
                return Localizer.GetStringFromResources("UnableToPayBalanceIsLessThanMinLevel");
            }
        }
        
        public static string ErrorOrderContainsJalneLioTypeItem {
            get {
                return Localizer.GetStringFromResources("ErrorOrderContainsJalneLioTypeItem");
            }
        }
        
        public static string ReplenishmentProductCookingPlaceTypeNotSet {
            get {
                return Localizer.GetStringFromResources("ReplenishmentProductCookingPlaceTypeNotSet");
            }
        }
        
        /// <summary>
        /// SexFemale, SexMale and SexUnknown are three separate keys; each getter asks only for its
        /// own key, so a caller mapping a value to one of them performs exactly one lookup.
        /// </summary>
        public static string SexFemale {
            get {
                return Localizer.GetStringFromResources("SexFemale");
            }
        }
        
        public static string SexMale {
            get {
                return Localizer.GetStringFromResources("SexMale");
            }
        }
        
        public static string SexUnknown {
            get {
                return Localizer.GetStringFromResources("SexUnknown");
            }
        }
        
        public static string PaymentAddedToOrderByJalneLio {
            get {
                return Localizer.GetStringFromResources("PaymentAddedToOrderByJalneLio");
            }
        }
        
        /// <summary>
        /// Like the other Format and Template entries, this is handed back as stored; filling in
        /// its values is left to the caller, and the getter itself takes no input.
        /// </summary>
        public static string CardIssueLevelFaultMessageFormat {
            get {
                return Localizer.GetStringFromResources("CardIssueLevelFaultMessageFormat");
            }
        }
        
        /// <summary>
        /// FaultReasonUserNotFoundByPhone and FaultReasonJalneLioNotActivated share a prefix but
        /// sit apart in this class; the order of properties has no effect on lookup, so new entries
        /// may be placed anywhere.
        /// </summary>
        public static string FaultReasonUserNotFoundByPhone {
            get {
                return Localizer.GetStringFromResources("FaultReasonUserNotFoundByPhone");
            }
        }
        
        public static string PaymentNotAllowedNoPhoto {
            get {
                return Localizer.GetStringFromResources("PaymentNotAllowedNoPhoto");
            }
        }
        
        public static string ErrorWhileGettingPhoto {
            get {
                return Localizer.GetStringFromResources("ErrorWhileGettingPhoto");
            }
        }
        
        public static string UserPhotoNotSet {
            get {
                return Localizer.GetStringFromResources("UserPhotoNotSet");
            }
        }
        
        /// <summary>
        /// The entries from here through TotalSumForPaymentTitle carry Title in their names and are
        /// read one key at a time; a caller building a full cheque block makes one lookup per
        /// label.
        /// </summary>
        public static string JalneLioPaymentNotificationChequeTitle {
            get {
                return Localizer.GetStringFromResources("JalneLioPaymentNotificationChequeTitle");
            }
        }
        
        public static string BonusPaymentSumTitle {
            get {
                return Localizer.GetStringFromResources("BonusPaymentSumTitle");
            }
        }
        
        public static string GuestAgeTitle {
            get {
                return Localizer.GetStringFromResources("GuestAgeTitle");
            }
        }
        
        public static string GuestBirthdayTitle {
            get {
                return Localizer.GetStringFromResources("GuestBirthdayTitle");
            }
        }
        
        public static string GuestNameTitle {
            get {
                return Localizer.GetStringFromResources("GuestNameTitle");
            }
        }
        
        public static string GuestSexTitle {
            get {
                return Localizer.GetStringFromResources("GuestSexTitle");
            }
        }
        
        public static string OrderSumTitle {
            get {
                return Localizer.GetStringFromResources("OrderSumTitle");
            }
        }
        
        public static string TotalSumForPaymentTitle {
            get {
                return Localizer.GetStringFromResources("TotalSumForPaymentTitle");
            }
        }
        
        /// <summary>
        /// Looked up like any label; if a caller uses this text as a date pattern, the translated
        /// resource text itself has to be a valid pattern, because nothing here checks or adjusts
        /// it.
        /// </summary>
        public static string GuestBirthdayFormat {
            get {
                return Localizer.GetStringFromResources("GuestBirthdayFormat");
            }
        }
        
        /// <summary>
        /// KeywordActivation entries appear both here and after Keyword further down; all are
        /// looked up the same way, so their position in the class only affects reading order.
        /// </summary>
        public static string KeywordActivationFreeProductNotOrdered {
            get {
                return Localizer.GetStringFromResources("KeywordActivationFreeProductNotOrdered");
            }
        }
        
        public static string KeywordActivationLowOrderSum {
            get {
                return Localizer.GetStringFromResources("KeywordActivationLowOrderSum");
            }
        }
        
        public static string KeywordActivationSuccess {
            get {
                return Localizer.GetStringFromResources("KeywordActivationSuccess");
            }
        }
        
        public static string JalneLioServiceNotAvailable {
            get {
                return Localizer.GetStringFromResources("JalneLioServiceNotAvailable");
            }
        }
        
        /// <summary>
        /// The four UserInfo entries are labels read independently; showing all four means four
        /// lookups, and a missing translation for one does not change the others.
        /// </summary>
        public static string UserInfoBalance {
            get {
                return Localizer.GetStringFromResources("UserInfoBalance");
            }
        }
        
        public static string UserInfoBirthday {
            get {
                return Localizer.GetStringFromResources("UserInfoBirthday");
            }
        }
        
        public static string UserInfoFirstVisit {
            get {
                return Localizer.GetStringFromResources("UserInfoFirstVisit");
            }
        }
        
        public static string UserInfoVisitsCount {
            get {
                return Localizer.GetStringFromResources("UserInfoVisitsCount");
            }
        }
        
        /// <summary>
        /// DiscountAddedMessageFormat and IncreaseAddedMessageFormat are two distinct templates
        /// read the same way; the caller picks one and supplies its values.
        /// </summary>
        public static string DiscountAddedMessageFormat {
            get {
                return Localizer.GetStringFromResources("DiscountAddedMessageFormat");
            }
        }
        
        public static string IncreaseAddedMessageFormat {
            get {
                return Localizer.GetStringFromResources("IncreaseAddedMessageFormat");
            }
        }
        
        public static string ActivatingJalneLioCard {
            get {
                return Localizer.GetStringFromResources("ActivatingJalneLioCard");
            }
        }
        
        public static string FaultReasonJalneLioNotActivated {
            get {
                return Localizer.GetStringFromResources("FaultReasonJalneLioNotActivated");
            }
        }
        
        public static string DiscountProgramNotActiveNotification {
            get {
                return Localizer.GetStringFromResources("DiscountProgramNotActiveNotification");
            }
        }
        
        public static string NotSupportedDiscountTypeNotification {
            get {
                return Localizer.GetStringFromResources("NotSupportedDiscountTypeNotification");
            }
        }
        
        public static string ZeroDiscountTypeNotification {
            get {
                return Localizer.GetStringFromResources("ZeroDiscountTypeNotification");
            }
        }
        
        /// <summary>
        /// FreeProductChoosePopupHelp and FreeProductChoosePopupTitle are read separately, so a
        /// popup that shows both performs two lookups.
        /// </summary>
        public static string FreeProductChoosePopupHelp {
            get {
                return Localizer.GetStringFromResources("FreeProductChoosePopupHelp");
            }
        }
        
        public static string FreeProductChoosePopupTitle {
            get {
                return Localizer.GetStringFromResources("FreeProductChoosePopupTitle");
            }
        }
        
        public static string Keyword {
            get {
                return Localizer.GetStringFromResources("Keyword");
            }
        }
        
        public static string KeywordActivationChooseFreeProduct {
            get {
                return Localizer.GetStringFromResources("KeywordActivationChooseFreeProduct");
            }
        }
        
        public static string KeywordActivationGuestRejected {
            get {
                return Localizer.GetStringFromResources("KeywordActivationGuestRejected");
            }
        }
        
        public static string FreeProductForOrderInBillWarning {
            get {
                return Localizer.GetStringFromResources("FreeProductForOrderInBillWarning");
            }
        }
        
        /// <summary>
        /// Any line breaks or layout in this footer come only from the resource text, since the
        /// getter adds nothing to what the lookup returns.
        /// </summary>
        public static string JalneLioOfflineFiscalChequeFooter {
            get {
                return Localizer.GetStringFromResources("JalneLioOfflineFiscalChequeFooter");
            }
        }
        
        /// <summary>
        /// The key names a different service from the rest of this class, and it has no fallback to
        /// the similar JalneLio entries. Both entry pairs must exist in the resources.
        /// </summary>
        public static string RequestingEvtazoCardInfo {
            get {
                return Localizer.GetStringFromResources("RequestingEvtazoCardInfo");
            }
        }
        
        public static string EvtazoCardNotFound {
            get {
                return Localizer.GetStringFromResources("EvtazoCardNotFound");
            }
        }
        
        /// <summary>
        /// ChangeMessageFormat is a template; the other change-related entries below, up to
        /// ReplenishForPartOfChangeFormat, mix plain button labels with templates, distinguishable
        /// here only by the Format suffix.
        /// </summary>
        public static string ChangeMessageFormat {
            get {
                return Localizer.GetStringFromResources("ChangeMessageFormat");
            }
        }
        
        public static string GetChangeButton {
            get {
                return Localizer.GetStringFromResources("GetChangeButton");
            }
        }
        
        public static string OrderChangeTitle {
            get {
                return Localizer.GetStringFromResources("OrderChangeTitle");
            }
        }
        
        public static string ReplenishForAllChange {
            get {
                return Localizer.GetStringFromResources("ReplenishForAllChange");
            }
        }
        
        public static string WalletReplenishButton {
            get {
                return Localizer.GetStringFromResources("WalletReplenishButton");
            }
        }
        
        public static string ReplenishForPartOfChangeFormat {
            get {
                return Localizer.GetStringFromResources("ReplenishForPartOfChangeFormat");
            }
        }
        
        /// <summary>
        /// PopupMarketingCampaignTotalDiscountHeader and PopupMarketingCampaignsTotalDiscountHeader
        /// further down differ only by the letter s in Campaign(s); they are two distinct keys and
        /// two distinct properties, so a caller reading the wrong one gets the other text with no
        /// error from this class.
        /// </summary>
        public static string PopupMarketingCampaignsHeader {
            get {
                return Localizer.GetStringFromResources("PopupMarketingCampaignsHeader");
            }
        }
        
        public static string PopupMarketingCampaignNameHeader {
            get {
                return Localizer.GetStringFromResources("PopupMarketingCampaignNameHeader");
            }
        }
        
        public static string PopupMarketingCampaignTotalDiscountHeader {
            get {
                return Localizer.GetStringFromResources("PopupMarketingCampaignTotalDiscountHeader");
            }
        }
        
        public static string PopupMarketingCampaignsTotalDiscountHeader {
            get {
                return Localizer.GetStringFromResources("PopupMarketingCampaignsTotalDiscountHeader");
            }
        }
        
        public static string NotSetUpPaymentTypeBraratro {
            get {
                return Localizer.GetStringFromResources("NotSetUpPaymentTypeBraratro");
            }
        }
        
        public static string ProblemWhenSendingDataToAlrilix {
            get {
                return Localizer.GetStringFromResources("ProblemWhenSendingDataToAlrilix");
            }
        }
        
        public static string PaymentFailedByOperationsQueueBusy {
            get {
                return Localizer.GetStringFromResources("PaymentFailedByOperationsQueueBusy");
            }
        }
        
        /// <summary>
        /// The wallet entries from here through ShowWalletsBalances, together with UserBalanceZero,
        /// are each a single key; none is composed from another, so a popup built from them
        /// performs one lookup per string.
        /// </summary>
        public static string ChooseWalletForReplenishment {
            get {
                return Localizer.GetStringFromResources("ChooseWalletForReplenishment");
            }
        }
        
        public static string WalletBalancesPopupTitle {
            get {
                return Localizer.GetStringFromResources("WalletBalancesPopupTitle");
            }
        }
        
        public static string PrintStatementButton {
            get {
                return Localizer.GetStringFromResources("PrintStatementButton");
            }
        }
        
        public static string WalletBalanceLabel {
            get {
                return Localizer.GetStringFromResources("WalletBalanceLabel");
            }
        }
        
        public static string WalletNameLabel {
            get {
                return Localizer.GetStringFromResources("WalletNameLabel");
            }
        }
        
        public static string UserHasNoWallets {
            get {
                return Localizer.GetStringFromResources("UserHasNoWallets");
            }
        }
        
        public static string ShowWalletsBalances {
            get {
                return Localizer.GetStringFromResources("ShowWalletsBalances");
            }
        }
        
        public static string UserBalanceZero {
            get {
                return Localizer.GetStringFromResources("UserBalanceZero");
            }
        }
        
        /// <summary>
        /// The casing here ("Jalnelio") differs from the other keys. Lookup by key may be
        /// case-sensitive, so the literal must match the resource entry character for character.
        /// </summary>
        public static string UnknownJalnelioPaymentCode {
            get {
                return Localizer.GetStringFromResources("UnknownJalnelioPaymentCode");
            }
        }
        
        /// <summary>
        /// Each search type has a label key and a Hint key next to it, three pairs in all (Card,
        /// BarcodeNumpad, PhoneNumber); adding a search type here means adding both properties and
        /// both resource entries.
        /// </summary>
        public static string UserSearchTypeCard {
            get {
                return Localizer.GetStringFromResources("UserSearchTypeCard");
            }
        }
        
        public static string UserSearchTypeCardHint {
            get {
                return Localizer.GetStringFromResources("UserSearchTypeCardHint");
            }
        }
        
        public static string UserSearchTypeBarcodeNumpad {
            get {
                return Localizer.GetStringFromResources("UserSearchTypeBarcodeNumpad");
            }
        }
        
        public static string UserSearchTypeBarcodeNumpadHint {
            get {
                return Localizer.GetStringFromResources("UserSearchTypeBarcodeNumpadHint");
            }
        }
        
        public static string UserSearchTypePhoneNumber {
            get {
                return Localizer.GetStringFromResources("UserSearchTypePhoneNumber");
            }
        }
        
        public static string UserSearchTypePhoneNumberHint {
            get {
                return Localizer.GetStringFromResources("UserSearchTypePhoneNumberHint");
            }
        }
        
        public static string PaymentIsDisabled {
            get {
                return Localizer.GetStringFromResources("PaymentIsDisabled");
            }
        }
        
        public static string ChoosePaymentTypeForOperation {
            get {
                return Localizer.GetStringFromResources("ChoosePaymentTypeForOperation");
            }
        }
        
        /// <summary>
        /// Wizard entries from here to WizardAssertMaxPaymentSumInProgress share a prefix; those
        /// ending in Format are templates filled by the caller, and the rest are returned as looked
        /// up.
        /// </summary>
        public static string WizardFreeProductsOfferHint {
            get {
                return Localizer.GetStringFromResources("WizardFreeProductsOfferHint");
            }
        }
        
        public static string WizardDiscountMarketingCampaignsAppliedHint {
            get {
                return Localizer.GetStringFromResources("WizardDiscountMarketingCampaignsAppliedHint");
            }
        }
        
        public static string WizardDiscountMarketingCampaignsHeaderTitle {
            get {
                return Localizer.GetStringFromResources("WizardDiscountMarketingCampaignsHeaderTitle");
            }
        }
        
        public static string WizardDiscountMarketingCampaignsHeaderSum {
            get {
                return Localizer.GetStringFromResources("WizardDiscountMarketingCampaignsHeaderSum");
            }
        }
        
        public static string WizardOrderSumToPay {
            get {
                return Localizer.GetStringFromResources("WizardOrderSumToPay");
            }
        }
        
        public static string WizardTotalDiscount {
            get {
                return Localizer.GetStringFromResources("WizardTotalDiscount");
            }
        }
        
        public static string WizardOrderSumAfterDiscounts {
            get {
                return Localizer.GetStringFromResources("WizardOrderSumAfterDiscounts");
            }
        }
        
        /// <summary>
        /// WizardMaxPaymentSumFormat and WizardMaximumPaymentSumAssertFailedFormat below use Max
        /// and Maximum respectively; the keys differ accordingly and must not be swapped.
        /// </summary>
        public static string WizardMaxPaymentSumFormat {
            get {
                return Localizer.GetStringFromResources("WizardMaxPaymentSumFormat");
            }
        }
        
        /// <summary>
        /// A template like the Wizard ones; the getter supplies only the text, and the caller
        /// inserts whatever goes into it.
        /// </summary>
        public static string UnableToRegisterCustomerInJalneLioFormat {
            get {
                return Localizer.GetStringFromResources("UnableToRegisterCustomerInJalneLioFormat");
            }
        }
        
        public static string WizardAuthorizationCodeIsEmptyError {
            get {
                return Localizer.GetStringFromResources("WizardAuthorizationCodeIsEmptyError");
            }
        }
        
        public static string WizardClientAuthorizationFailedFormat {
            get {
                return Localizer.GetStringFromResources("WizardClientAuthorizationFailedFormat");
            }
        }
        
        public static string WizardMaximumPaymentSumAssertFailedFormat {
            get {
                return Localizer.GetStringFromResources("WizardMaximumPaymentSumAssertFailedFormat");
            }
        }
        
        public static string WizardCanNotEditPaymentSumToZero {
            get {
                return Localizer.GetStringFromResources("WizardCanNotEditPaymentSumToZero");
            }
        }
        
        public static string WizardUserRegistrationInProgress {
            get {
                return Localizer.GetStringFromResources("WizardUserRegistrationInProgress");
            }
        }
        
        public static string WizardKeywordActivationInProgress {
            get {
                return Localizer.GetStringFromResources("WizardKeywordActivationInProgress");
            }
        }
        
        public static string WizardAssertMaxPaymentSumInProgress {
            get {
                return Localizer.GetStringFromResources("WizardAssertMaxPaymentSumInProgress");
            }
        }
        
        public static string BarcodeOperationsBanned {
            get {
                return Localizer.GetStringFromResources("BarcodeOperationsBanned");
            }
        }
        
        /// <summary>
        /// The literal keeps this exact spelling; it must match its resource entry as written.
        /// </summary>
        public static string NotSupporetedFrontVersion {
            get {
                return Localizer.GetStringFromResources("NotSupporetedFrontVersion");
            }
        }
        
        public static string OperatorNotAuthorized {
            get {
                return Localizer.GetStringFromResources("OperatorNotAuthorized");
            }
        }
        
        /// <summary>
        /// OnlineFormat and OfflineFormat are a pair of templates read separately; a caller
        /// switching between states reads the other property rather than altering the returned
        /// text.
        /// </summary>
        public static string OnlineFormat {
            get {
                return Localizer.GetStringFromResources("OnlineFormat");
            }
        }
        
        public static string OfflineFormat {
            get {
                return Localizer.GetStringFromResources("OfflineFormat");
            }
        }
        
        public static string PromocodesInternetError {
            get {
                return Localizer.GetStringFromResources("PromocodesInternetError");
            }
        }
        
        /// <summary>
        /// The NotificationCheque entries from here to NotificationChequeSumToPay share a prefix;
        /// two of them end in Format and take values from the caller, the rest are labels returned
        /// as looked up.
        /// </summary>
        public static string NotificationChequeGuestsCountFormat {
            get {
                return Localizer.GetStringFromResources("NotificationChequeGuestsCountFormat");
            }
        }
        
        public static string NotificationChequeBonusSum {
            get {
                return Localizer.GetStringFromResources("NotificationChequeBonusSum");
            }
        }
        
        public static string NotificationChequeGuestIdentity {
            get {
                return Localizer.GetStringFromResources("NotificationChequeGuestIdentity");
            }
        }
        
        public static string NotificationChequeGuestIdentityPhone {
            get {
                return Localizer.GetStringFromResources("NotificationChequeGuestIdentityPhone");
            }
        }
        
        public static string NotificationChequeMobileSum {
            get {
                return Localizer.GetStringFromResources("NotificationChequeMobileSum");
            }
        }
        
        public static string NotificationChequeOrderBillTimeFormat {
            get {
                return Localizer.GetStringFromResources("NotificationChequeOrderBillTimeFormat");
            }
        }
        
        public static string NotificationChequeOrderSum {
            get {
                return Localizer.GetStringFromResources("NotificationChequeOrderSum");
            }
        }
        
        public static string NotificationChequeSumToPay {
            get {
                return Localizer.GetStringFromResources("NotificationChequeSumToPay");
            }
        }
        
        /// <summary>
        /// Declared last, yet static field initializers run before any getter reads this field, so
        /// every property sees a built Localizer. The second argument points into the
        /// CashServer.PaymentSystem.jalneLio namespace rather than this class's namespace, so
        /// moving or renaming the class does not change where strings come from.
        /// GetExecutingAssembly returns the assembly this class is compiled into.
        /// </summary>
        private static readonly global::Brarovo.Framework.Localization.Localizer Localizer = global::Brarovo.Framework.Localization.Localizer.Create("JalneLioLocalResources.resx", "Brarovo.CashServer.PaymentSystem.jalneLio.Resources.JalneLioLocalResources", global::System.Reflection.Assembly.GetExecutingAssembly());
        }
}
#pragma warning restore 1591
