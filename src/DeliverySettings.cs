/*
 * Keeps one process-wide copy of delivery settings, a client-authorization flag persisted as XML
 * in plugin storage. First access loads or defaults and saves; Update copies the flag under a lock
 * and saves only on change.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Brarovo.Framework.Xml;
using DeliverySettingsDto = jalneLio.Service.Contracts.Front.Data.DeliverySettings;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    public class DeliverySettingsImpl
    {
        [XmlElement]
        public bool AuthorizationByClientEnabled { get; set; }
    }

    public sealed class DeliverySettings
    {
        private DeliverySettings()
        {
            Settings = new DeliverySettingsImpl();
        }

        [XmlElement]
        public DeliverySettingsImpl Settings { get; set; }

        private static readonly object SyncObj = new object();
        /// <summary>
        /// Lazy with its default mode is thread-safe, so Load runs at most once even if several
        /// threads read Instance together.
        /// </summary>
        private static readonly Lazy<DeliverySettings> LazyInstance = new Lazy<DeliverySettings>(Load);

        public static DeliverySettings Instance => LazyInstance.Value;

        public void Update(DeliverySettingsDto deliverySettingsDto)
        {
            // Serializes compare, assign and save, so concurrent updates cannot interleave file
            // writes.
            lock (SyncObj)
            {
                var currentSettings = Settings;
                if (CheckIfUpdated(currentSettings, deliverySettingsDto))
                {
                    currentSettings.AuthorizationByClientEnabled = deliverySettingsDto.AuthorizationByClientEnabled;
                    Save();
                }
            }
        }

        private static bool CheckIfUpdated(DeliverySettingsImpl deliverySettings, DeliverySettingsDto deliverySettingsDto)
        {
            return deliverySettings.AuthorizationByClientEnabled != deliverySettingsDto.AuthorizationByClientEnabled;
        }

        private static string FullFileName => Path.Combine(JalneLioCommon.GetPluginStorageDirectory(), "DeliverySettings.xml");
        
        private void Save()
        {
            SafeObjectStateSaver.SaveToFile(FullFileName, this);
        }

        private static DeliverySettings Load()
        {
            // Any result other than Success yields a fresh instance whose flag is false.
            if (SafeObjectStateSaver.TryLoadFromFileSafe<DeliverySettings>(FullFileName, out var result) != LoadState.Success)
            {
                result = new DeliverySettings();
            }
            // Writes the file even when unchanged.
            result.Save();
            return result;
        }
    }
}
