/*
 * Shared helpers for the plugin: resolving its payment types, deciding whether it is configured,
 * checking bonus eligibility, masking card numbers and running operator checks.
 * SetJalneLioPaymentTypes has to run first. It stores a default non-cash type chosen from the
 * allowed types, then the payment type used for names and configuration checks, preferring a
 * configurable type built on that default. IsJalneLioConfigured and GetJalneLioConfigurationError
 * both read that stored type and the configured operation timeout, so they agree on what counts as
 * configured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.Extensions;
using Brarovo.Framework;
using Brarovo.Framework.Common;
using Brarovo.Front.Common.Ui.Core;
using Brarovo.Front.Controllers.Core;
using Brarovo.Front.Localization.Resources;

using log4net;

using jalneLio.Service.Contracts.Front.Data;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    /// <summary>
    /// Holds the payment types resolved by SetJalneLioPaymentTypes; until it runs, both are null
    /// and the plugin counts as not configured.
    /// </summary>
    internal static class JalneLioCommon
    {
        private static readonly LogWrapper LogWrapper = new LogWrapper(typeof(JalneLioCommon));
        private static INonCashPaymentType defaultJalneLioPaymentType;
        private static IPaymentType jalneLioPaymentType;

        /// <summary>
        /// Number of trailing card characters that GetMaskedCardNumber leaves visible.
        /// </summary>
        private const int SymbolsOnCardToShow = 4;

        internal static INonCashPaymentType GetDefaultJalneLioPaymentType() => defaultJalneLioPaymentType;

        internal static IPaymentType GetJalneLioPaymentType() => jalneLioPaymentType;

        private static ILog Log => LogWrapper.Log;

        /// <summary>
        /// Folder under the shared plugin data path, named after this assembly.
        /// </summary>
        public static string GetPluginStorageDirectory()
        {
            return Path.Combine(HomePathHelper.PluginsDataStoragePath, typeof(JalneLioCommon).Assembly.GetName().Name);
        }

        /// <summary>
        /// Keeps the last four characters and replaces the rest with '*', keeping the length:
        /// "1234567890" gives "******7890". A string of four characters or fewer comes back
        /// unchanged, and null or empty gives an empty string.
        /// </summary>
        public static string GetMaskedCardNumber(this string cardnumber)
        {
            if (string.IsNullOrEmpty(cardnumber))
            {
                return string.Empty;
            }

            var maskedLength = cardnumber.Length - SymbolsOnCardToShow;
            if (maskedLength <= 0)
            {
                return cardnumber;
            }

            return cardnumber.Substring(maskedLength).PadLeft(cardnumber.Length, '*');
        }

        /// <summary>
        /// Refuses promo output for banquet orders unless the config allows them, and for orders
        /// whose initial guest count exceeds the configured maximum. A count equal to the maximum
        /// still passes.
        /// </summary>
        public static bool IsNeedToGiveBonus(IBaseOrder order)
        {
            if (!JalneLioFrontConfig.Instance.PrintPromoCodeForBanquetOrders && order.IsBanquetOrder())
            {
                Log.Debug("Cash register cheque promotion cancelled: order is banquet and PrintPromoCodeForBanquetOrders is denied");
                return false;
            }

            if (order.InitialGuestsAmount > JalneLioFrontConfig.Instance.MaxGuestsCountForPrintingPromoCode)
            {
                Log.DebugFormat("Cash register cheque promotion cancelled: Order.InitialGuestsAmount {0} > MaxGuestsCountForPrintingPromoCode {1}", order.InitialGuestsAmount, JalneLioFrontConfig.Instance.MaxGuestsCountForPrintingPromoCode);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds first jalneLio payment item in the order and return its type.
        /// </summary>
        public static IPaymentType GetPaymentTypeFromOrderOrDefault(IEnumerable<IPaymentItem> paymentItems)
        {
            if (paymentItems == null)
            {
                throw new ArgumentNullException(nameof(paymentItems));
            }

            // Takes the first plugin payment type in item order. The fallback default can itself
            // be null if SetJalneLioPaymentTypes found no allowed type.
            var paymentType = paymentItems.Select(pi => pi.Type).FirstOrDefault(type => type.IsJalneLio());
            if (paymentType == null)
            {
                paymentType = GetDefaultJalneLioPaymentType();
            }

            return paymentType;
        }

        public static IReadOnlyCollection<NonCashPaymentType> GetAllowedJalneLioPaymentTypes()
        {
            // Builds a set of the current group's excluded payment type ids for the exclusion
            // filter below.
            var excludedTypesIds = ServiceFactory.Instance.Config.Group.Current.ExludedPaymentTypes.Select(p => p.Id).ToHashSet();

            var currentDepartmentId = ServiceFactory.Instance.Config.CorporatedProps.DepartmentId;

            return ServiceFactory.Instance
                .ServerEntities.GetAllNotDeleted<NonCashPaymentType>(type => type.IsJalneLio())
                .Where(p => !excludedTypesIds.Contains(p.Id))
                .Where(p => p.DepartmentIds == null || p.DepartmentIds.Contains(currentDepartmentId))
                .ToList();
        }

        private static void SetDefaultJalneLioPaymentTypes()
        {
            var types = GetAllowedJalneLioPaymentTypes();
            // More than one type without a payment code only produces a warning; the first such
            // type is still chosen below.
            if (types.Count(type => type.JalneLioPaymentCode.IsNullOrEmpty()) > 1)
            {
                Log.WarnFormat("Must be only one configured JalneLioPaymentType for group with empty JalneLioPaymentCode. Actual: {0}", types.Count);
            }

            var array = types.ToArray();
            // Prefers the first type with no payment code, then the first allowed type, and gives
            // null when no type is allowed.
            defaultJalneLioPaymentType = array.FirstOrDefault(type => type.JalneLioPaymentCode.IsNullOrEmpty()) ?? array.FirstOrDefault();
        }

        internal static void SetJalneLioPaymentTypes()
        {
            // Order matters, because SetJalneLioPaymentType reads the default set by the first
            // call.
            SetDefaultJalneLioPaymentTypes();
            SetJalneLioPaymentType(
                ServiceFactory.Instance.ServerEntities.GetAllNotDeleted<IConfigurablePaymentType>().ToArray());
        }

        private static void SetJalneLioPaymentType(IEnumerable<IConfigurablePaymentType> configurablePaymentTypes)
        {
            var paymentType = defaultJalneLioPaymentType;
            if (paymentType == null)
            {
                jalneLioPaymentType = null;
                return;
            }

            // A configurable payment type whose base equals the default type takes precedence, so
            // names and checks use it. Otherwise the default type itself is used.
            IPaymentType configurablePaymentType = configurablePaymentTypes.FirstOrDefault(type => type.BasePaymentType == paymentType);
            jalneLioPaymentType = configurablePaymentType ?? paymentType;
        }

        internal static string GetBonusName()
        {
            return string.Format(JalneLioLocalResources.JalneLioAdd, GetPaymentSystemName());
        }

        /// <summary>
        /// Falls back to the localized plugin name when no payment type has been resolved.
        /// </summary>
        internal static string GetPaymentSystemName()
        {
            var paymentType = GetJalneLioPaymentType();
            if (paymentType == null) return JalneLioLocalResources.JalneLio;

            return paymentType.Name;
        }

        internal static bool IsJalneLioConfigured()
        {
            // Both a timeout value and a resolved payment type are required.
            return JalneLioFrontConfig.Instance.OperationTimeout.HasValue &&
                   GetJalneLioPaymentType() != null;
        }

        internal static string GetJalneLioConfigurationError()
        {
            // Checks run in the same order as IsJalneLioConfigured, and the first failing one is
            // reported as fixed English text.
            if (!JalneLioFrontConfig.Instance.OperationTimeout.HasValue)
            {
                return "Operation timeout is null";
            }
            if (GetJalneLioPaymentType() == null)
            {
                return "Plazius PaymentType for server not found";
            }
            return "No errors in Plazius configuration";
        }

        internal static IPaymentSystem GetJalneLioPaymentSystem()
        {
            var systems = ServiceFactory.Instance
                .ServerEntities
                .GetAllNotDeleted<IPaymentSystem>(system => system.IsJalneLio());

            if (systems.Count == 0)
            {
                Log.Warn("Plazius payment system is missing.");
                return null;
            }

            // Duplicates only produce a warning; the first entry the query returns is used.
            if (systems.Count > 1)
            {
                Log.Warn("Multiple Plazius payment systems.");
            }

            return systems[0];
        }

        /// <summary>
        /// Shows one error dialog for the first missing piece and returns false. The order is the
        /// payment system, then its activation products, then its replenishment product. Returns
        /// true only when all three exist.
        /// </summary>
        internal static bool CheckPaymentSystem()
        {
            var system = GetJalneLioPaymentSystem();
            if (system == null)
            {
                Controller.ViewManager.MessageBox.ShowError(JalneLioLocalResources.JalneLioIsNotConfigured);
                
                return false;
            }
            if (system.ActivationProducts == null)
            {
                Controller.ViewManager.MessageBox.ShowError(JalneLioLocalResources.ActivationProductNotDefined);

                return false;
            }
            if (system.ReplenishProduct == null)
            {
                Controller.ViewManager.MessageBox.ShowError(JalneLioLocalResources.ReplenishmentProductNotDefined);

                return false;
            }

            return true;
        }

        internal static INonCashPaymentType SelectJalneLioPaymentTypeForOperation()
        {
            // The list is filled only from the default type. With no default the operator sees an
            // info message and gets null; with one, it is returned without a prompt.
            var paymentTypesForOperations = new List<INonCashPaymentType>();

            var defaultType = GetDefaultJalneLioPaymentType();
            if (defaultType != null)
            {
                paymentTypesForOperations.Add(defaultType);
            }

            if (paymentTypesForOperations.Count == 0)
            {
                Controller.ViewManager.MessageBox.ShowInfo(JalneLioLocalResources.JalneLioIsNotConfigured);
                return null;
            }

            if (paymentTypesForOperations.Count == 1)
            {
                return paymentTypesForOperations.Single();
            }

            return
                Controller.ViewManager.ShowChooserPopup(
                    paymentTypesForOperations.OrderBy(pt => pt.Name),
                    pt => pt.Name,
                    JalneLioLocalResources.JalneLio,
                    JalneLioLocalResources.ChoosePaymentTypeForOperation).GetValueOrDefault();
        }

        /// <summary>
        /// Joins every address the local host name resolves to with commas. Any lookup failure is
        /// logged and yields an empty string.
        /// </summary>
        internal static string GetIpAddresses()
        {
            try
            {
                var ipAddresses = Dns.GetHostEntry(Dns.GetHostName())
                .AddressList
                .Select(ipaddress => ipaddress.ToString())
                .ToList();

                return string.Join(",", ipAddresses);
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            return string.Empty;
        }
    }
}
