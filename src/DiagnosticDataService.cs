using System;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.Framework.Common;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
	/// <summary>
	/// Single entry point that forwards each call to the DiagnosticData object built by
	/// DiagnosticData.Load. Nothing is read from disk until the first call that needs the data.
	/// </summary>
	public sealed class DiagnosticDataService
	{
		private static DiagnosticDataService instance;

		/// <summary>
		/// The instance holds no state of its own. All counters live in the shared static
		/// SerializableData, so a second instance would see the same data.
		/// </summary>
		public static DiagnosticDataService Instance => instance ?? (instance = new DiagnosticDataService());

		private DiagnosticDataService()
		{
			
		}

		/// <summary>
		///     Отдает слепок диагностических метрик по текущему рабочему дню.
		/// </summary>
		public IServerDiagnosticData GetServerDiagnosticData()
		{
			return SerializableData.Value.GetServerDiagnosticData();
		}

		/// <summary>
		///     Отдает true, если не посылали данные сегодня
		/// </summary>
		public bool NeedUploadFrontSelfDiagnosticInfoData(DateTime now)
		{
			return SerializableData.Value.NeedUploadFrontSelfDiagnosticInfoData(now);
		}

		/// <summary>
		///     Увеличивает счетчик ошибок пинга
		/// </summary>
		public void IncreasePingErrorCount()
		{
			SerializableData.Value.IncreasePingErrorCount();
		}

		/// <summary>
		///     Увеличивает счетчик чеков без интеграционного кода, если заказ был оплачен
		/// </summary>
		public void IncreasePromoCodeNotRecivedPrechequeCount(IBaseOrder order)
		{
			SerializableData.Value.IncreasePromoCodeNotRecivedPrechequeCount(order);
		}

		/// <summary>
		///     Увеличивает сумму чеков всех оплаченных заказов
		/// </summary>
		public void IncreaseSumForBonus(IBaseOrder order, decimal sum)
		{
			SerializableData.Value.IncreaseSumForBonus(order, sum);
		}

		/// <summary>
		///     Увеличивает всю оплаченную выручку (сумма всех оплаченных заказов без учета скидок и наценки)
		/// </summary>
		public void RegisterPaidOrder(IBaseOrder order)
		{
			SerializableData.Value.RegisterPaidOrder(order);
		}

		/// <summary>
		///     Очищает счетчики после передачи данных, запоминает время передачи
		/// </summary>
		public void UpdateLastSentTimeAndClearOldData(DateTime date)
		{
			SerializableData.Value.UpdateLastSentTimeAndClearOldData(date);
		}

		/// <summary>
		/// DiagnosticData.Load is passed as the factory. It reads DiagnosticData.xml or falls back
		/// to fresh counters, and writes the result back.
		/// </summary>
		private static readonly LazyObject<IDiagnosticData> SerializableData =
			new LazyObject<IDiagnosticData>(DiagnosticData.Load);
	}
}
