/*
 * Builds the promotional footer printed on guest bills and on fiscal receipts for an order. Both
 * event handlers look up the order by id and call GetJalneLioChequeData, which logs exceptions
 * from the build and, for bills, runs the build inside a monitoring event.
 * GetJalneLioChequeDataInternal applies a chain of guards and then returns one of three things:
 * the comment from an existing bonus, a footer parsed from a newly issued promo code, or a fixed
 * offline footer. Fiscal receipts get the offline footer in several cases where a bill gets
 * nothing.
 */
using System;
using System.Linq;
using System.Xml.Linq;

using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
using Brarovo.CashServer.PaymentSystem.jalneLio.Monitoring;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data.Discounts;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.Data.PriceList;
using Brarovo.CashServer.Services.Extensions;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Print.Tags.Xml;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Localization.Resources;

using log4net;

using jalneLio.Service.Contracts.Front.Data;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    internal static class JalneLioChequeSubscriber
    {
        private static ILog Log => logWrapper.Log;

        #region Event subscribing

        /// <summary>
        /// Returns null when the plugin isn't configured or no footer was built, so the fiscal
        /// receipt then has no extra block; otherwise the footer is placed after the receipt body.
        /// </summary>
        internal static CashCheque OnCashRegisterChequePrinted(Guid orderId, IOperationService operationService)
        {
            if (!JalneLioCommon.IsJalneLioConfigured())
            {
                Log.Info("Plazius wasn't configured");
                return null;
            }

            var order = ServiceFactory.Instance.FrontEntities.Get<IBaseOrderEntity>(orderId);
            var chequeInfo = GetJalneLioChequeData(order, isFiscalCheque: true, operationService: operationService);

            return chequeInfo != null ? new CashCheque {AfterCheque = chequeInfo} : null;
        }

        /// <summary>
        /// Unlike the fiscal handler, a configured plugin always yields a BillCheque here, with
        /// BeforeFooter left null when nothing was built.
        /// </summary>
        internal static BillCheque OnBillChequePrinted(Guid orderId, IOperationService operationService)
        {
            if (!JalneLioCommon.IsJalneLioConfigured())
            {
                Log.Info("Plazius wasn't configured");
                return null;
            }

            var order = ServiceFactory.Instance.FrontEntities.Get<IBaseOrderEntity>(orderId);

            return new BillCheque {BeforeFooter = GetJalneLioChequeData(order, isFiscalCheque: false, operationService: operationService)};
        }

        #endregion

        #region JalneLio cheque data

        /// <summary>
        /// Fiscal receipts run the build directly, while bills run it inside the monitoring service
        /// as a Precheque event. Exceptions thrown inside the try are logged and turned into a null
        /// result, so printing continues without the footer.
        /// </summary>
        private static XElement GetJalneLioChequeData(IBaseOrder order, bool isFiscalCheque, IOperationService operationService)
        {
            if (order == null) throw new ArgumentNullException(nameof(order));

            Log.InfoFormat("Building Plazius cheque started, fiscal:{0}", isFiscalCheque);

            try
            {
                var cheque = isFiscalCheque
                    ? GetJalneLioChequeDataInternal(order, isFiscalCheque)
                    : JalneLioServiceFacade.Instance.GetMonitoringService().LogEvent(() => GetJalneLioChequeDataInternal(order, isFiscalCheque), PosEventType.Precheque, order.Id, nameof(GetJalneLioChequeData));

                if (cheque != null)
                {
                    return cheque;
                }
            }
            catch (Exception e)
            {
                // Only the localized promo-code connection error is shown to the operator, for one
                // minute. The match is on the message text, so every other failure goes to the log
                // only.
                if (e.Message == JalneLioLocalResources.PromocodesInternetError)
                {
                    operationService.AddErrorMessage(e.Message, JalneLioLocalResources.JalneLio, TimeSpan.FromMinutes(1));
                }

                Log.Error(e);
            }

            // Bills that end without a footer, whether through null or an exception, raise the
            // diagnostic count of precheques without a promo code; fiscal receipts are never
            // counted.
            if (!isFiscalCheque) DiagnosticDataService.Instance.IncreasePromoCodeNotRecivedPrechequeCount(order);

            return null;
        }

        private static XElement GetJalneLioChequeDataInternal(IBaseOrder order, bool isFiscalCheque)
        {
            if (!JalneLioCommon.IsJalneLioConfigured())
            {
                Log.Info("Plazius wasn't configured");
                return null;
            }

            if (JalneLioFrontConfig.Instance.IgnorePromoInformationWithPosDiscounts)
            {
                // Rounding discounts are left out, so an order whose only discount is rounding
                // still gets promo information. Any other fixed discounts with a positive total
                // suppress it.
                var discountsSum = order.Discounts
                    .FixedAppliedDiscounts
                    .Where(d => d is not IAppliedRoundSumDiscountItem) // PRORSHEN-14235 чек без скидки на округление
                    .Sum(d => d.GetDiscountSum());

                if (discountsSum > decimal.Zero)
                {
                    Log.Info("Ignore promo information for cheque with POS discounts");
                    return null;
                }
            }

            Log.InfoFormat("Order has Plazius bonus: {0}", order.BonusItems.HasJalneLioBonus());

            if (!JalneLioCommon.IsNeedToGiveBonus(order))
            {
                Log.Info("Not need to give bonus");
                return null;
            }

            // Payment type names are compared with the configured list ignoring case; one matching
            // payment in the order is enough to drop the fiscal footer. Bills skip this check.
            if (isFiscalCheque &&
                JalneLioFrontConfig.Instance.IgnorePromoInformationForPaymentSystems
                    .Any(i => order.Payments.Any(ps => i.Equals(ps.Type?.Name, StringComparison.InvariantCultureIgnoreCase))))
            {
                Log.Info("Ignore promo information for fiscal cheque by payment system.");
                return null;
            }

            var jalneLioBonus = order.BonusItems.GetJalneLioBonus();

            var jalneLioOrderInfo = order.CreateJalneLioOrderInfo(
                JalneLioCommon.GetPaymentTypeFromOrderOrDefault(order.GetPaymentItems()),
                JalneLioPluginContext.PointOfSaleService.GetPointOfSale(order.Id));

            // The sum sent to the service is the order result sum from the order service,
            // overwriting the value set by CreateJalneLioOrderInfo.
            jalneLioOrderInfo.Sum = ServiceFactory.Instance.Orders.GetResultSum(order, null, null);

            // When the order already carries a bonus, a fiscal receipt processes it and reuses
            // that bonus's comment instead of requesting a new code. If the fiscal ignore flag is
            // set, control falls to the next check, which returns null.
            if (jalneLioBonus != null && isFiscalCheque)
            {
                JalneLioBonusProcessor.Process(order);

                if (!JalneLioFrontConfig.Instance.IgnorePromoInformationOnFiscalCheque)
                {
                    if (jalneLioBonus.ChequeComment != null)
                    {
                        Log.Info("Used ChequeComment from AddBonus call, call to GetNewPromoCode skipped.");
                        return jalneLioBonus.ChequeComment;
                    }

                    return GetOfflineCashCheque();
                }
            }

            if (isFiscalCheque && JalneLioFrontConfig.Instance.IgnorePromoInformationOnFiscalCheque)
            {
                Log.Info("Ignore promo information for fiscal cheque due to config.");
                return null;
            }

            var newPromoCode = JalneLioServiceFacade.Instance.GetNewPromoCode(jalneLioOrderInfo);

            // A fiscal receipt without a new code gets the offline footer, while a bill goes on to
            // return null.
            if (newPromoCode == null && isFiscalCheque)
            {
                return GetOfflineCashCheque();
            }

            if (newPromoCode != null)
            {
                Log.DebugFormat("New promocode received [{0}]", newPromoCode.PromoCode);

                // An empty footer string skips parsing; a fiscal receipt then gets the offline
                // footer and a bill gets null.
                var preparedChequeData = newPromoCode.ChequeFooterXml.IsNullOrEmpty()
                    ? null
                    : GetPreparedChequeFooter(newPromoCode.ChequeFooterXml);

                if (preparedChequeData != null) return preparedChequeData;

                return isFiscalCheque ? GetOfflineCashCheque() : null;
            }

            Log.Debug("Promo code not received");
            return null;
        }

        /// <summary>
        /// Malformed XML makes XElement.Parse throw. On the build path that exception reaches the
        /// catch in GetJalneLioChequeData, is logged, and no footer is printed.
        /// </summary>
        public static XElement GetPreparedChequeFooter(string chequeFooterXml)
        {
            if (chequeFooterXml == null) throw new ArgumentNullException(nameof(chequeFooterXml));
            return XElement.Parse(chequeFooterXml);
        }

        /// <summary>
        /// Fixed localized footer used for fiscal receipts when the server provides no footer.
        /// </summary>
        private static XElement GetOfflineCashCheque()
        {
            Log.Info("Return offline cheque");
            return new Left(new F0(JalneLioLocalResources.JalneLioOfflineFiscalChequeFooter));
        }

        #endregion

        private static readonly LogWrapper logWrapper = new LogWrapper(typeof(JalneLioChequeSubscriber));
    }
}
