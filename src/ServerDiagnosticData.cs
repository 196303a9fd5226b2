/*
 * Keeps per-day diagnostic totals for the payment system in one lazily created shared instance:
 * ping errors, paid orders, promo codes not received at precheque, and bonus sums. Each update
 * cuts its time to the day and runs under one static lock. UpdateLastSentTimeAndClearOldData drops
 * earlier days and records the given date as LastSentTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.Framework.Data;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
	public sealed class ServerDiagnosticData : IServerDiagnosticData
	{
		/// <summary>
		/// Guards singleton creation and every dictionary change, so all updates serialize on this
		/// one object.
		/// </summary>
		private static readonly object SyncObj = new object();
		private static ServerDiagnosticData instance;

		[XmlElement]
		public SerializableDictionary<DateTime, int> PingErrors { get; set; }
		[XmlElement]
		public SerializableDictionary<DateTime, int> PaidOrdersCount { get; set; }
		[XmlElement]
		public SerializableDictionary<DateTime, int> PromoCodeNotRecivedPrechequeCount { get; set; }
		[XmlElement]
		public SerializableDictionary<DateTime, decimal> SumForBonus { get; set; }

		public DateTime LastSentTime { get; set; }

		private ServerDiagnosticData()
		{
			PingErrors = new SerializableDictionary<DateTime, int>();
			PaidOrdersCount = new SerializableDictionary<DateTime, int>();
			PromoCodeNotRecivedPrechequeCount = new SerializableDictionary<DateTime, int>();
			SumForBonus = new SerializableDictionary<DateTime, decimal>();
			LastSentTime = DateTime.Now.Date;
		}

		public static ServerDiagnosticData GetInstance()
		{
			lock(SyncObj)
			{
				if(instance == null)
				{
					instance = new ServerDiagnosticData();
				}

				return instance;
			}
		}

		public void IncreasePingErrorCount()
		{
			IncreaseCounter(PingErrors, DateTime.Now);
		}

		public void IncreasePromoCodeNotRecivedPrechequeCount(IBaseOrder order)
		{
			// Orders without a precheque time are counted under today.
			IncreaseCounter(PromoCodeNotRecivedPrechequeCount, order.PrechequeTime ?? DateTime.Now);
		}

		public void IncreaseSumForBonus(IBaseOrder order, decimal sum)
		{
			lock(SyncObj)
			{
				decimal currentDaySum;
				var key = order.OpenTime.Date;
				// A missing day leaves currentDaySum at zero, so sums of 150.5 and then 49.5 store
				// 150.5 and then 200.
				if(!SumForBonus.TryGetValue(key, out currentDaySum))
				{
					SumForBonus.Add(key, decimal.Zero);
				}

				SumForBonus[key] = currentDaySum + sum;
			}
		}

		/// <summary>
		/// The time is cut to midnight so one day's events share a key; the first event of a new
		/// day stores 1.
		/// </summary>
		private void IncreaseCounter(SerializableDictionary<DateTime, int> counter, DateTime key)
		{
			lock(SyncObj)
			{
				key = key.Date;
				int value;
				if(!counter.TryGetValue(key, out value))
				{
					counter.Add(key, 0);
				}

				counter[key] = value + 1;
			}
		}

		public void RegisterPaidOrder(IBaseOrder order)
		{
			IncreaseCounter(PaidOrdersCount, order.OpenTime.Date);
		}

		public void UpdateLastSentTimeAndClearOldData(DateTime date)
		{
			lock(SyncObj) 
			{
				ClearOldData(PingErrors, date);
				ClearOldData(PaidOrdersCount, date);
				ClearOldData(PromoCodeNotRecivedPrechequeCount, date);
				ClearOldData(SumForBonus, date);
				LastSentTime = date;
			}
		}

		private static void ClearOldData<T>(SerializableDictionary<DateTime, T> dictionary, DateTime date)
		{
			// Keys are copied to an array first so removals do not disturb the enumeration; with
			// date at midnight on the 10th, the 9th is removed and the 10th stays.
			var dateKeys = dictionary.Keys.ToArray().Where(key => key < date);
			foreach(var key in dateKeys)
			{
				dictionary.Remove(key);
			}
		}
	}
}
