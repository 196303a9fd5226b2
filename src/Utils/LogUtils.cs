using System.Linq;
using jalneLio.Service.Contracts.Front.Data;
using jalneLio.Service.Contracts.Front.Data.Guests;
using jalneLio.Service.Contracts.Front.Data.PromoActions;
using Brarovo.Framework.Common;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Utils
{
	/// <summary>
	/// Формирования строк для отображения в таблице логирования
	/// </summary>
	internal static class LogUtils
	{
		/// <summary>
		/// Written in place of any null object so log lines keep their shape.
		/// </summary>
		private const string Null = "null";

		/// <summary>
		/// Маскирование строки IMSI или телефона
		/// </summary>
		private static string Masked(this string str)
		{
			// Null and empty strings pass through unchanged.
			if (string.IsNullOrEmpty(str))
			{
				return str;
			}
			// Keeps the last four characters visible, so "79001234567" logs as "*******4567";
			// strings of four or fewer are fully masked.
			var countToMask = str.Length > 4 ? str.Length - 4 : 0;
			// A '+' is never masked, so an international phone prefix stays readable.
			return new string(str.Select((p, i) => i >= countToMask || p == '+' ? p : '*').ToArray());
		}

		/// <summary>
		/// Формирование строки запроса сервису рассчитать стоимость заказа с учетом скидок для последующего оформления платежа 
		/// </summary>
		/// <param name="request">Запрос сервису jalneLio</param>
		public static string ToLogString(this JalneLioMaxPaymentRequest request)
		{
			// Only the user id is masked; the sums are logged as they are.
			if (request == null) return Null;
			return string.Format("{{ userId: {0}, userIdType: {1}, orderFullSum: {2}, sumToPay: {3} }}",
				request.UserId.Masked(), request.UserIdType, request.OrderFullSum, request.SumToPay);
		}

		/// <summary>
		/// Формирование строки ответа сервиса рассчитать стоимость заказа с учетом скидок для последующего оформления платежа
		/// </summary>
		/// <param name="result">Ответ сервиса jalneLio</param>
		public static string ToLogString(this JalneLioMaxPaymentResult result)
		{
			if (result == null) return Null;
			return string.Format("{{ userId: {0}, externalIdType: {1}, userIdType: {2} }}",
				result.UserId.Masked(), result.JalneLioExternalIdType, result.FoundByUserIdType);
		}

		/// <summary>
		/// Формирование строки запроса сервису создания клиента jalneLio
		/// </summary>
		/// <param name="request">Запрос сервису jalneLio</param>
		public static string ToLogString(this CreateUserRequest request)
		{
			if (request == null) return Null;
			// Each phone is masked, but the name is written as it is; a null phone list yields an
			// empty value.
			return string.Concat(
				"{ name: ", request.Name,
				", phones: ", request.Phones?.Select(p => p?.Masked()).Join(", "),
				"}");
		}

		/// <summary>
		/// Формирование строки ответа сервиса создания клиента jalneLio
		/// </summary>
		/// <param name="result">Ответ сервиса jalneLio</param>
		public static string ToLogString(this CreateUserResult result)
		{
			if (result == null) return Null;
			return string.Format("{{ logEntryId: {0} }}", result.LoginEntryId);
		}

		/// <summary>
		/// Формирование строки ответа сервиса получения информации по карте jalneLio
		/// </summary>
		/// <param name="cardInfo">Информация по карте jalneLio</param>
		public static string ToLogString(this JalneLioCardInfo cardInfo)
		{
			if (cardInfo == null) return Null;
			// Per-product discounts are flattened into "key d=discount a=amount" pairs separated
			// by semicolons.
			var details = cardInfo.ProductDiscounts != null
				? cardInfo.ProductDiscounts.Select(x => string.Format("{0} d={1} a={2}", x.Key, x.Value.Discount, x.Value.Amount)).Join("; ")
				: "no details";
			return "{ " +
				string.Format("bonusPercent: {0}, bonusSum: {1}, cardExternalId: {2}, ", cardInfo.BonusPercent, cardInfo.BonusSum, cardInfo.CardExternalId.Masked()) +
				string.Format("cardExternalIdType: {0}, currentBalance: {1}, ", cardInfo.CardExternalIdType, cardInfo.CurrentBalance) +
				"marketingCampaigns: [ " + cardInfo.DiscountMarketingCampaigns?.Select(p => p.Name).Join(", ") + ", ], " +
				string.Format("freeProductsSum: {0} ({1}), maxPaymentPercent: {2}, maxPaymentSum: {3}, ", cardInfo.FreeProductsSum, details, cardInfo.MaxPaymentPercent, cardInfo.MaxPaymentSum) +
				string.Format("orderId: {0}, orderSum: {1}, orderSumToPay: {2}, paymentSum: {3}, ", cardInfo.OrderId, cardInfo.OrderSum, cardInfo.OrderSumToPay, cardInfo.PaymentSum) +
				string.Format("isPaymentDisabled: {0}", cardInfo.IsPaymentDisabled) +
				"}";
		}

		/// <summary>
		/// Формирование строки ответа сервиса обработки кода промоакции для текущей карты
		/// </summary>
		/// <param name="result">Ответ сервиса jalneLio</param>
		public static string ToLogString(this PromoCodeRequestResult result)
		{
			if (result == null) return Null;
			return "{ " +
				string.Format("promoCode: {0}, bonusPercent: {1}, minOrderSumForBonus: {2}, ", result.PromoCode, result.BonusPercent, result.MinOrderSumForBonus) +
				string.Format("discountRation: {0} ", result.DiscountRatio) +
				"}";
		}

		/// <summary>
		/// Формирование строки ответа сервиса выполнения списания или пополнения средств по карте
		/// </summary>
		/// <param name="result">Ответ сервиса jalneLio</param>
		public static string ToLogString(this JalneLioOperationResult result)
		{
			if (result == null) return Null;
			return "{ " +
				string.Format("cardExternalId: {0}, balance: {1}, ", result.CardExternalId.Masked(), result.CurrentBalance) +
				string.Format("bonusPercent: {0}, operationId: {1}, ", result.BonusPercent, result.OperationId) +
				string.Format("operationSum: {0} ", result.OperationSum) +
				"}";
		}

		/// <summary>
		/// Формирование строки ответа сервиса с доступными кошельками
		/// </summary>
		/// <param name="wallets">Ответ сервиса jalneLio</param>
		public static string ToLogString(this UserWallet[] wallets)
		{
			if (wallets == null) return Null;
			// Only wallet ids and balances are logged.
			return string.Format("[ {0} ]", wallets.Select(p => string.Format("{{ id: {0}, balance: {1} }}", p.Id, p.Balance)).Join(", "));
		}
		
		/// <summary>
		/// Формирование строки ответа сервиса получения информации о промо-коде
		/// </summary>
		/// <param name="result">Ответ сервиса jalneLio</param>
		public static string ToLogString(this KeywordActivationResult result)
		{
			if (result == null) return Null;
			return "{ " +
				string.Format("keyword: {0}, freeProductSum: {1}, ", result.Keyword, result.FreeProductSum) +
				string.Format("freeProductName: {0}, status: {1}, ", result.FreeProductName, result.Status) +
				string.Format("cardInfo: {0}, promoActionType: {1}, ", result.CardInfo?.ToLogString(), result.PromoActionType) +
				string.Format("minOrderSum: {0}, promoDishCodes: {1} ", result.MinOrderSum, result.PromoDishesCodes?.Join(", ")) +
				"}";
		}
	}
}
