using System;
using System.IO;
using System.Xml.Serialization;
using Brarovo.Framework.Xml;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    /// <summary>
    /// Состояние плагина.
    /// </summary>
    public sealed class JalneLioPluginState
    {
        /// <summary>
        /// Имя файла с состоянием плагина.
        /// </summary>
        private const string FileName = "JalneLioPluginState.xml";

        /// <summary>
        /// Объект синхронизации.
        /// </summary>
        private static readonly object syncObject = new object();

        /// <summary>
        /// Экземпляр состояния плагина.
        /// </summary>
        [XmlIgnore]
        private static JalneLioPluginState instance;

        /// <summary>
        /// Полное имя файла с состоянием плагина.
        /// </summary>
        [XmlIgnore]
        private static string fullFileName;

        /// <summary>
        /// Полное имя файла с состоянием плагина.
        /// </summary>
        private static string FullFileName
        {
            // The path is built once and cached; the storage directory is read only on first
            // access, so later changes to it are not picked up.
            get
            {
                if (fullFileName != null)
                {
                    return fullFileName;
                }

                fullFileName = Path.Combine(JalneLioCommon.GetPluginStorageDirectory(), FileName);
                return fullFileName;
            }
        }

        /// <summary>
        /// Возвращает экземпляр состояния плагина.
        /// </summary>
        public static JalneLioPluginState Instance
        {
            get
            {
                // Unlocked fast path; the lock below is taken only until the first load has
                // assigned the instance.
                if (instance != null)
                {
                    return instance;
                }

                lock (syncObject)
                {
                    // The null check is repeated under the lock so two threads racing past the
                    // first check do not both call Load.
                    return instance ?? (instance = Load());
                }
            }
        }
        
        /// <summary>
        /// Дата/время последней напечатанной оплаты заказа.
        /// </summary>
        public DateTime LastPrintedOrderPaymentDate { get; set; }

        /// <summary>
        /// Конструктор.
        /// </summary>
        public JalneLioPluginState()
        {
            // A freshly created state, including the fallback when loading fails, treats the
            // current moment as the last printed payment date.
            LastPrintedOrderPaymentDate = DateTime.Now;
        }

        /// <summary>
        /// Загрузка состояния плагина.
        /// </summary>
        /// <returns>Загруженное состояние плагина</returns>
        private static JalneLioPluginState Load()
        {
            JalneLioPluginState pluginState;

            // ReSharper disable ConvertIfStatementToConditionalTernaryExpression
            if (SafeObjectStateSaver.TryLoadFromFileSafe(FullFileName, out pluginState) != LoadState.Success)
            {
                // Any load result other than LoadedSuccesfully, such as a missing or unreadable
                // file, falls back to a new default state instead of throwing.
                pluginState = new JalneLioPluginState();
            }
            // ReSharper restore ConvertIfStatementToConditionalTernaryExpression

            return pluginState;
        }

        /// <summary>
        /// Сохранение состояния плагина.
        /// </summary>
        public void Save()
        {
            // Persists this instance to the same cached path that Load reads from.
            SafeObjectStateSaver.SaveToFile(FullFileName, this);
        }
    }
}
