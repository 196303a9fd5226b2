/*
 * Holds the jalneLio front settings as an XML-serializable object stored in a file under the
 * front's home path. Load tries to read that file and falls back to constructor defaults when
 * reading doesn't succeed. It then fills any empty barcode-prefix or BIN list with built-in values
 * and saves, so every load writes the effective settings back to disk. The obsolete
 * UseBarcodeAsDefaultInput element is accepted only as input, and it is mapped onto
 * DefaultUserSearchType when no explicit search type is set.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;

using log4net;

using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;
using Brarovo.Front.Api;
using Brarovo.Front.Common.Ui.Core;
using Brarovo.Front.Common.Ui.Settings;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    /// <summary>
    /// Серилизуемые настройки JalneLio.
    /// </summary>
    [XmlRoot("Config")]
    public sealed class JalneLioFrontConfigImpl
    {
        private const string FileName = "jalneLio.front.config.xml";

        /// <summary>
        /// These defaults apply whenever the file can't be loaded: a 15-second timeout, server ping
        /// on, Card search and up to 1000 guests. The lists start empty so that EnsureEvtazoCards
        /// can fill them.
        /// </summary>
        private JalneLioFrontConfigImpl()
        {
            OperationTimeoutSeconds = 15;
            AdditionalPaymentTypes = new List<Guid>();
            ServerPingEnabled = true;
            DefaultUserSearchType = ModelInterface.UserSearchType.Card;
            MaxGuestsCountForPrintingPromoCode = 1000;

            EvtazoBarcodePrefixes = new List<string>();
            EvtazoBonusBins = new List<string>();
            EvtazoPaymentBins = new List<string>();
            IgnorePromoInformationForPaymentSystems = new List<string>();
        }

        private static string FullFileName
        {
            get { return Path.Combine(Front.Common.Ui.Core.HomePathHelper.HomePath, FileName); }
        }

        [XmlElement]
		public int OperationTimeoutSeconds { get; set; }

        [XmlElement]
        public string EndpointIdentity { get; set; }

        [XmlElement]
        public List<Guid> AdditionalPaymentTypes { get; set; }

        [XmlElement]
        public bool ServerPingEnabled { get; set; }

        [Obsolete("Заменено на расширенный вариант DefaultUserSearchType.")]
        [XmlElement]
        public bool? UseBarcodeAsDefaultInput
        {
            // Always null, so the legacy setting is never read back and only arrives through the
            // setter.
            get { return null; }

            set
            {
                // An explicit DefaultUserSearchType wins whichever element is read first. The
                // legacy value applies only while the backing field is still unset.
                if (defaultUserSearchType.HasValue)
                {
                    return;
                }

                if (value.HasValue == false)
                {
                    return;
                }

                // true casts to UserSearchType value 1 and false to 0.
                defaultUserSearchType = (ModelInterface.UserSearchType) (value.Value ? 1 : 0);
            }
        }

        [XmlElement]
        public ModelInterface.UserSearchType DefaultUserSearchType
        {
            // An unset field reads as Card, the same default the constructor assigns.
            get => defaultUserSearchType ?? ModelInterface.UserSearchType.Card;

            set => defaultUserSearchType = value;
        }

        /// <summary>
        /// Nullable so the legacy setter can tell whether a search type has already been assigned.
        /// </summary>
        [XmlIgnore]
        private ModelInterface.UserSearchType? defaultUserSearchType;

        public bool PrintPromoCodeForBanquetOrders { get; set; }

        public int MaxGuestsCountForPrintingPromoCode { get; set; }

		public List<string> EvtazoPaymentBins { get; set; }

		public List<string> EvtazoBonusBins { get; set; }

		public List<string> EvtazoBarcodePrefixes { get; set; }

		public bool ProcessAllBarcodes { get; set; }

        public bool MuteForPlatiusApiPlugin { get; set; }

        public bool IgnorePromoInformationWithPosDiscounts { get; set; }

        public bool IgnorePromoInformationOnFiscalCheque { get; set; }
        
        public List<string> IgnorePromoInformationForPaymentSystems { get; set; }
        public bool IgnorePrintPaymentNotificationCheque { get; set; }

        internal static JalneLioFrontConfigImpl Load()
        {
            Log.InfoFormat("Loading Plazius config from {0}", FullFileName);

            JalneLioFrontConfigImpl res;
            // Any load state other than Success yields fresh defaults, and the Save below then
            // overwrites the file with them.
            if (SafeObjectStateSaver.TryLoadFromFileSafe(FullFileName, out res) != LoadState.Success)
            {
                res = new JalneLioFrontConfigImpl();
			}
			res.EnsureEvtazoCards();
            res.Save();
            return res;
        }
		/// <summary>
		/// Each list is filled only when it is empty, so a file that lists even one entry keeps its
		/// own values. Entries added here persist through the Save in Load.
		/// </summary>
		private void EnsureEvtazoCards()
		{
			if(!EvtazoBarcodePrefixes.Any())
			{
				EvtazoBarcodePrefixes.Add("298");
			}
			if(!EvtazoBonusBins.Any())
			{
				EvtazoBonusBins.Add("604809");
			}
			if(!EvtazoPaymentBins.Any())
			{
				EvtazoPaymentBins.AddRange(new[]
				{
				  "437598",
				  "457873",
				  "457874",
				  "458250",
				  "489041",
				  "514065",
				  "514088",
				  "516331",
				  "516357",
				  "518189",
				  "520339",
				  "531687",
				  "532918",
				});
			}
		}
		/// <summary>
		/// Also called by JalneLioFrontConfig whenever DefaultUserSearchType changes.
		/// </summary>
		public void Save()
        {
            SafeObjectStateSaver.SaveToFile(FullFileName, this);
        }

        private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof (JalneLioConfig));
    }
}
