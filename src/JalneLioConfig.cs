/*
 * Reads the plugin's connection and behaviour settings from the settings entity whose related type
 * equals the default payment type. Each property repeats that lookup on every read. When there is
 * no default type or no matching settings, properties return false, an empty string or an empty
 * collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    public static class JalneLioConfig
    {
        private static JalneLioSettings GetJalneLioSettings()
        {
            var jalneLioPaymentType = JalneLioCommon.GetDefaultJalneLioPaymentType();
            return jalneLioPaymentType == null
                ? null
                : ServiceFactory.Instance.ServerEntities
                    .GetAllNotDeleted<JalneLioSettings>()
                    .FirstOrDefault(s => Equals(s.RelatedType, jalneLioPaymentType));
        }

        /// <summary>
        /// True only when settings exist and their flag is true.
        /// </summary>
        public static bool CombineWithOtherBonuses => GetJalneLioSettings()?.CombineWithOtherBonuses == true;

        public static string Password => GetJalneLioSettings()?.Password ?? string.Empty;

        public static string OrganizationId => GetJalneLioSettings()?.JalneLioId ?? string.Empty;

        public static string JalneLioServiceAddress => GetJalneLioSettings()?.JalneLioServiceAddress ?? string.Empty;

        public static IReadOnlyCollection<IPaymentType> ApplicablePaymentTypes => GetJalneLioSettings()?.ApplicablePaymentTypes ?? Array.Empty<IPaymentType>();

        public static string PosServerAddress => GetJalneLioSettings()?.PosServerAddress ?? string.Empty;

        public static bool UsePosServer => GetJalneLioSettings()?.UsePosServer ?? false;
    }
}
