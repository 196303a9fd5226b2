using System;
using System.Linq;
using Brarovo.CashServer.Services.Data.Discounts;
using Brarovo.Framework.Common;
using jalneLio.Service.Contracts.Front.Data;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Extensions
{
	/// <summary>
	/// Класс расширений для jalneLio.
	/// </summary>
	static class JalneLioCardExtensions
	{
		/// <summary>
		/// Получить сумму внесенную через платежные системы.
		/// </summary>
		/// <param name="card"></param>
		/// <returns>Внесенную сумму</returns>
		public static decimal GetMobileCardPaymentSum(this JalneLioCard card)
		{
			if (card == null)
            {
				throw new ArgumentNullException("card");
            }
			var paymentItems = card.PaymentItems;
			if (paymentItems == null)
				return 0;
			// A card with no payment items counts as zero paid rather than failing; otherwise this
			// is the total of every item's sum.
			return paymentItems.Sum(p => p.Sum);
		}

		/// <summary>
		/// Получить сумму к оплате.
		/// </summary>
		/// <param name="card"></param>
		/// <returns>Сумму к оплате</returns>
		public static decimal GetSumToPay(this JalneLioCard card)
        {
			if (card == null)
            {
				throw new ArgumentNullException("card");
            }
			// What is still owed once both payments are subtracted, for example order 1000, paid
			// 300, paid through payment systems 200 gives 500. The result can be negative if more
			// was paid than ordered.
			return card.OrderSum - card.PaymentSum - card.GetMobileCardPaymentSum();
        }

		/// <summary>Возвращает информацию о скидках по продуктам.</summary>
		/// <param name="card">Карта.</param>
		/// <returns>Информация о скидках по продуктам.</returns>
		public static System.Collections.Generic.Dictionary<Guid, DiscountSumAndAmount> GetDiscountSums(this JalneLioCardInfo card)
		{
			if (card == null)
            {
				throw new ArgumentNullException("card");
            }

			// Both a missing and an empty discount set give null rather than an empty dictionary,
			// so callers have to check for null.
			if (card.ProductDiscounts == null)
            {
				return null;
            }
			if (card.ProductDiscounts.IsEmpty())
            {
				return null;
            }
			return card.ProductDiscounts.ToDictionary(x => x.Key, x => new DiscountSumAndAmount(x.Value.Discount, x.Value.Amount));
		}
	}
}
