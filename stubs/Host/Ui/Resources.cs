// Stand-in for the host's own localized texts (Brarovo.Front.Localization.Resources): the few host strings the plug-in shows or prints, in English.
namespace Brarovo.Front.Localization.Resources
{
    public static class CommonUILocalResources
    {
        public static string OK
        {
            get { return "OK"; }
        }

        public static string CANCEL
        {
            get { return "Cancel"; }
        }

        public static string NO
        {
            get { return "No"; }
        }

        public static string Close
        {
            get { return "Close"; }
        }

        public static string Information
        {
            get { return "Information"; }
        }

        public static string Warning
        {
            get { return "Warning"; }
        }
    }

    public static class CommonLocalResources
    {
        public static string CardReplenishment
        {
            get { return "Card replenishment"; }
        }

        public static string CardWriteoff
        {
            get { return "Card write-off"; }
        }
    }

    public static class BrdLocalResources
    {
        public static string JalneLioWizardCancelConfirm
        {
            get { return "Cancel the loyalty wizard? The choices made will be lost."; }
        }

        public static string JalneLioWizardClosedBecauseNoCampaignsAreActiveFormat
        {
            get { return "No marketing campaigns are active for {0}."; }
        }

        public static string JalneLioWizardStepAuthorizationTitle
        {
            get { return "Guest authorization"; }
        }

        public static string JalneLioWizardStepFreeProductsTitle
        {
            get { return "Free products"; }
        }

        public static string JalneLioWizardStepDiscountsTitle
        {
            get { return "Discounts"; }
        }

        public static string JalneLioWizardStepPaymentTitle
        {
            get { return "Payment"; }
        }
    }

    public static class ChequeLocalResources
    {
        public static string BillHeaderSectionPattern
        {
            get { return "Section: {0}"; }
        }

        public static string BillHeaderTablePattern
        {
            get { return "Table: {0}"; }
        }

        public static string BillHeaderOrderOpenPattern
        {
            get { return "Opened: {0}"; }
        }

        public static string BillHeaderOrderNumberPattern
        {
            get { return "Order: {0}"; }
        }

        public static string BillHeaderWaiterPattern
        {
            get { return "Waiter: {0}"; }
        }

        public static string BillHeaderCashierPattern
        {
            get { return "Cashier: {0}"; }
        }

        public static string CardPattern
        {
            get { return "Card: {0}"; }
        }

        public static string ChequeNumberFormat
        {
            get { return "Cheque {0}"; }
        }

        public static string TableNumberFormat
        {
            get { return "Table {0}"; }
        }

        public static string ProductSum
        {
            get { return "Sum"; }
        }

        public static string Signature
        {
            get { return "Signature"; }
        }
    }

    /// <summary>Sources of the host's status messages.</summary>
    public static class MessagesResources
    {
        public static string jalneLio
        {
            get { return "Loyalty"; }
        }
    }
}

namespace Brarovo.Front.Localization
{
    internal static class LocalizationNamespace
    {
    }
}
