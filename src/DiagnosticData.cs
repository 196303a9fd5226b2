/*
 * Keeps daily diagnostic counters in an XML file in the plugin storage directory, wrapping a
 * ServerDiagnosticData instance that does the counting. Each change takes one static lock, passes
 * the call to the wrapped data, then rewrites the whole file, so the file follows every change
 * made through this class. Instances come only from Load, which reads the file or falls back to
 * fresh data and then saves at once.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.Framework.Xml;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
	public sealed class DiagnosticData : IDiagnosticData
	{
		/// <summary>
		/// The lock is static, so it is shared by every instance, including ones returned by
		/// repeated Load calls.
		/// </summary>
		private static readonly object SyncObj = new object();

		[XmlElement]
		public ServerDiagnosticData DiagnosticDatas { get; set; }

		private DiagnosticData()
		{
			DiagnosticDatas = ServerDiagnosticData.GetInstance();
		}

		private static string FullFileName => Path.Combine(JalneLioCommon.GetPluginStorageDirectory(),
			"DiagnosticData.xml");

		public IServerDiagnosticData GetServerDiagnosticData()
		{
			return DiagnosticDatas;
		}

		public void IncreasePingErrorCount()
		{
			lock (SyncObj)
			{
				DiagnosticDatas.IncreasePingErrorCount();
				Save();
			}
		}

		public void IncreasePromoCodeNotRecivedPrechequeCount(IBaseOrder order)
		{
			lock (SyncObj)
			{
				DiagnosticDatas.IncreasePromoCodeNotRecivedPrechequeCount(order);
				Save();
			}
		}

		public void IncreaseSumForBonus(IBaseOrder order, decimal sum)
		{
			lock (SyncObj)
			{
				DiagnosticDatas.IncreaseSumForBonus(order, sum);
				Save();
			}
		}

		public void RegisterPaidOrder(IBaseOrder order)
		{
			lock (SyncObj)
			{
				DiagnosticDatas.RegisterPaidOrder(order);
				Save();
			}
		}

		public bool NeedUploadFrontSelfDiagnosticInfoData(DateTime now)
		{
			lock (SyncObj)
			{
				// Compares against midnight of the given day: last sent yesterday at 23:00 with
				// now today at 08:00 gives true, while last sent today at 00:05 gives false.
				return DiagnosticDatas.LastSentTime < now.Date;
			}
		}

		public void UpdateLastSentTimeAndClearOldData(DateTime date)
		{
			lock (SyncObj)
			{
				DiagnosticDatas.UpdateLastSentTimeAndClearOldData(date);
				Save();
			}
		}

		private void Save()
		{
			SafeObjectStateSaver.SaveToFile(FullFileName, this);
		}

		public static DiagnosticData Load()
		{
			// Any result other than Success, such as a missing or unreadable file, gives new data
			// taken from ServerDiagnosticData.GetInstance.
			if (SafeObjectStateSaver.TryLoadFromFileSafe(FullFileName, out DiagnosticData settingsToLoad) !=
				LoadState.Success)
			{
				settingsToLoad = new DiagnosticData();
			}

			// Saving straight after loading creates the file when it did not exist.
			settingsToLoad.Save();
			return settingsToLoad;
		}
	}
}
