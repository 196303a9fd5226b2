/*
 * Exposes the jalneLio front settings through a single lazily created instance. Its properties
 * read through to a JalneLioFrontConfigImpl held in a static LazyObject that is built by
 * JalneLioFrontConfigImpl.Load. Reading, completing and saving the file happen in Load, not here.
 * DefaultUserSearchType is the only property writable here; its setter updates the shared settings
 * object and saves the file.
 */
using System;
using System.Collections.Generic;

using log4net;

using Brarovo.Framework.Common;
using Brarovo.Framework.Xml;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    public sealed class JalneLioFrontConfig
    {
	    /// <summary>
	    /// Static, so one settings object sits behind all property reads. Its value comes from
	    /// Load, which reads the file, completes it and saves it.
	    /// </summary>
	    private static readonly LazyObject<JalneLioFrontConfigImpl> SerializableConfig = new LazyObject<JalneLioFrontConfigImpl>(JalneLioFrontConfigImpl.Load);

		private static readonly object SyncObj = new object();
		private static JalneLioFrontConfig instance;
		public static JalneLioFrontConfig Instance
		{
			get
			{
				// The lock makes concurrent first callers receive the same instance. Later calls
				// still take the lock.
				lock(SyncObj)
				{
					return instance ?? (instance = new JalneLioFrontConfig());
				}
			}
		}

		private JalneLioFrontConfig()
		{
		}

        public TimeSpan? OperationTimeout
        {
            // Non-positive seconds mean no timeout: 0 or -5 give null, while the default of 15
            // gives a 15-second TimeSpan.
            get { return (OperationTimeoutSeconds <= 0) ? (TimeSpan?) null : TimeSpan.FromSeconds(OperationTimeoutSeconds); }
        }

        public int OperationTimeoutSeconds
		{
			get { return SerializableConfig.Value.OperationTimeoutSeconds; }
		}

        public string EndpointIdentity
		{
			get { return SerializableConfig.Value.EndpointIdentity; }
		}

        public bool ServerPingEnabled
        {
            get { return SerializableConfig.Value.ServerPingEnabled; }
        }

        public ModelInterface.UserSearchType DefaultUserSearchType
        {
            get => SerializableConfig.Value.DefaultUserSearchType;

            set
            {
                // Comparing first skips the file write when the assigned value equals the current
                // one.
                if (SerializableConfig.Value.DefaultUserSearchType != value)
                {
                    SerializableConfig.Value.DefaultUserSearchType = value;
                    SerializableConfig.Value.Save();
                }
            }
        }

        public bool PrintPromoCodeForBanquetOrders
        {
            get { return SerializableConfig.Value.PrintPromoCodeForBanquetOrders; }
        }

        public int MaxGuestsCountForPrintingPromoCode
        {
            get { return SerializableConfig.Value.MaxGuestsCountForPrintingPromoCode; }
        }
    
		public IList<string> EvtazoPaymentBins
		{
			// AsReadOnly wraps the stored list without copying it, so callers can't add entries
			// but do see the list's current contents.
			get { return SerializableConfig.Value.EvtazoPaymentBins.AsReadOnly(); }
		}

		public IList<string> EvtazoBonusBins
		{
			get { return SerializableConfig.Value.EvtazoBonusBins.AsReadOnly(); }
		}

		public IList<string> EvtazoBarcodePrefixes
		{
			get { return SerializableConfig.Value.EvtazoBarcodePrefixes.AsReadOnly(); }
		}

		public bool ProcessAllBarcodes
		{
			get { return SerializableConfig.Value.ProcessAllBarcodes; }
		}

        public bool MuteForPlatiusApiPlugin
        {
            get { return SerializableConfig.Value.MuteForPlatiusApiPlugin; }
        }

        public bool IgnorePromoInformationWithPosDiscounts
        {
            get { return SerializableConfig.Value.IgnorePromoInformationWithPosDiscounts; }
        }

        public bool IgnorePromoInformationOnFiscalCheque
        {
            get { return SerializableConfig.Value.IgnorePromoInformationOnFiscalCheque; }
        }
        
        public IList<string> IgnorePromoInformationForPaymentSystems
        {
            get { return SerializableConfig.Value.IgnorePromoInformationForPaymentSystems; }
        }

        public bool IgnorePrintPaymentNotificationCheque
        {
            get { return SerializableConfig.Value.IgnorePrintPaymentNotificationCheque; }
        }
    }
}
