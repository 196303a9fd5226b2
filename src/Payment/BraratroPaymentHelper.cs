/*
 * Builds local payment items from the payment items a card carries. Allowed payment types with a
 * non-empty JalneLio payment code are indexed by that code. Each card item whose code matches
 * becomes a JalneLioPaymentItem with a fresh id, the card identity and the external card data.
 * Items that do not match are logged and reported through the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.CashServer.Services.Data;
using Brarovo.Framework.Common;
using Brarovo.Front.Controllers.Core;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Payment
{
    public static class BraratroPaymentHelper
    {
        private static readonly LogWrapper LogWrapper = new LogWrapper(typeof(BraratroPaymentHelper));

        /// <summary>
        /// Maps card payment items to local payment types by JalneLioPaymentCode; items with
        /// unknown codes are logged, reported to staff and skipped.
        /// </summary>
        public static List<JalneLioPaymentItem> GetJalneLioPaymentItems(JalneLioCard jalneLioCard)
        {
            var createdPaymentItems = new List<JalneLioPaymentItem>();
            // A null list gives an empty result, not null.
            if (jalneLioCard.PaymentItems == null) return createdPaymentItems;
            // ToDictionary throws if two allowed types share the same code.
            var allNonCashPaymentTypes =
                JalneLioCommon.GetAllowedJalneLioPaymentTypes()
                    .Where(x => !string.IsNullOrEmpty(x.JalneLioPaymentCode))
                    .ToDictionary(x => x.JalneLioPaymentCode);
            foreach (var braratroPaymentItem in jalneLioCard.PaymentItems)
            {
                NonCashPaymentType paymentType;
                // The lookup uses the default ordinal, case-sensitive string comparison; a null
                // item code makes TryGetValue throw.
                if (allNonCashPaymentTypes.TryGetValue(braratroPaymentItem.Code, out paymentType))
                {
                    var item = new JalneLioPaymentItem(
                            Guid.NewGuid(),
                            paymentType,
                            braratroPaymentItem.Sum,
                            jalneLioCard.Identity,
                            cardNumberOrBarcode: null,
                            discountSums: null,
                            code: null,
                            externalCardInformation: braratroPaymentItem.ExternalCardInformation);

                    // IsExternal mirrors the card item's IsReceived flag.
                    item.IsExternal = braratroPaymentItem.IsReceived;
                    LogWrapper.Log.DebugFormat("Payment item with code {0} and sum {1} is added", braratroPaymentItem.Code,
                        braratroPaymentItem.Sum);
                    createdPaymentItems.Add(item);
                }
                else
                {
                    LogWrapper.Log.Warn("Can't find payment type with JalneLioPaymentCode:" + braratroPaymentItem.Code);
                    // One error message is queued for each unmatched item; the remaining items are
                    // still processed.
                    UiDispatcher.ExecuteAsync(() => Controller.ViewManager.MessageBox.ShowError(JalneLioLocalResources.UnknownJalnelioPaymentCode));
                }
            }
            return createdPaymentItems;
        }
    }
}
