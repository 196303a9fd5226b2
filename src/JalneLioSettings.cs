using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.CashServer.Data;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer;
using Brarovo.Data;
using Brarovo.Framework.Attributes.JetBrains;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.XmlSerialization.DeserializationContexts;
using Brarovo.Framework.Data;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    /// <summary>
    /// Параметры jalneLio, мерджящиеся в настройках системы лояльности
    /// </summary>
    [ServerRootEntity]
    [PublicAPI]
    sealed class JalneLioSettings : ServerEntity, IRmsAssignable<Brarovo.Data.JalneLioSettings>
    {
        /// <summary>
        /// Адрес сервиса jalneLio
        /// </summary>
        public string JalneLioServiceAddress { get; private set; }

        /// <summary>
        /// Resolved per call from the current department id; a department with no stored entry gets
        /// an empty settings object added to the dictionary, so the properties below never see null
        /// settings but return that empty object's defaults.
        /// </summary>
        private Brarovo.Data.IJalneLioLocalSettings ForCurrentDepartment => DictionaryHelper.GetOrAdd(departmentSpecific, Services.Config.CorporatedProps.DepartmentId, entity => new Brarovo.Data.JalneLioDepartmentSettings());

        /// <summary>
        /// Ключ для идентификации заведения в jalneLio
        /// </summary>
        public string JalneLioId => ForCurrentDepartment.JalneLioId;

        /// <summary>
        /// Пароль пользователя для доступа к jalneLio
        /// </summary>
        public string Password => ForCurrentDepartment.Password;

        /// <summary>
        /// Использовать ли braratroPos server для входа
        /// </summary>
        public bool UsePosServer => ForCurrentDepartment.ShouldUsePos;

        /// <summary>
        /// Адрес braratroPos server для входа
        /// </summary>
        public string PosServerAddress => ForCurrentDepartment.JalneLioPosServerAddress;

        public bool CombineWithOtherBonuses { get; private set; }

        public IReadOnlyCollection<IPaymentType> ApplicablePaymentTypes { get; private set; } = Array.Empty<IPaymentType>();

        public NonCashPaymentType RelatedType { get; private set; }

        /// <summary>
        /// Replaces every field from the source snapshot; department entries are cleared before
        /// refill so departments removed at the source do not linger.
        /// </summary>
        public void ConvertFrom(Brarovo.Data.JalneLioSettings source, IDeserializationContext cache)
        {
            ReadPersistedEntityFields(source);

            JalneLioServiceAddress = source.JalneLioServiceAddress;
            CombineWithOtherBonuses = source.CombineWithOtherBonuses;

            departmentSpecific.Clear();
            // Keys are reduced to the department entity's id so lookups by the configured
            // department id match.
            DictionaryHelper.AddRange(departmentSpecific, source.DepartmentSpecific.Select(t => new KeyValuePair<Guid, Brarovo.Data.JalneLioDepartmentSettings>(t.Key.Id, t.Value)));

            ApplicablePaymentTypes = source.ApplicablePaymentTypes.Select(t => PaymentType.GetPaymentTypeFor(t, cache)).ToList();

            // A null source value clears RelatedType, so a payment type removed at the source does
            // not linger.
            if (source.RelatedType != null)
            {
                // The cast throws if the resolved payment type is not a non-cash type.
                RelatedType = (NonCashPaymentType) PaymentType.GetPaymentTypeFor(source.RelatedType, cache);
            }
            else
            {
                RelatedType = null;
            }
        }

        private readonly Dictionary<Guid, Brarovo.Data.JalneLioDepartmentSettings> departmentSpecific = new Dictionary<Guid, Brarovo.Data.JalneLioDepartmentSettings>();
    }
}
