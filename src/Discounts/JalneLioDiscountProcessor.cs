/*
 * Brings an order's single JalneLio discount item in line with new discount info. The old item is
 * removed, a new percent item is added, or nothing changes and null is returned. A closed order is
 * reopened and its applied discounts unfixed first. After the change, discounts are reapplied and
 * fixed again and the order is closed. The new item is returned, or null when none was added.
 */
using System;
using System.Linq;
using Brarovo.CashServer.Data.Entities.CashServerEntities.Discounts;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.EntityBuilders.Orders;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Discounts
{
	/// <summary>
	/// Обработчик скидок для jalneLio.
	/// Вывез почти один в один из ресторанной скидочной карты.
	/// </summary>
	static class JalneLioDiscountProcessor
	{
		/// <summary>Добавить информацию о скидке в заказ.</summary>
		public static Services.Data.Discounts.IDiscountItem ApplyDiscount(IBaseOrderBuilder orderBuilder, JalneLioDiscountInfo discountInfo)
		{
			if (orderBuilder == null)
			{
				throw new ArgumentNullException(nameof(orderBuilder));
			}
			// A null discountInfo is allowed and means no discount, which can still remove an
			// existing item; only non-percent kinds are rejected.
			if (discountInfo != null && discountInfo.Kind != DiscountKind.Percent)
			{
				throw new NotSupportedException("Only percent discounts supported.");
			}

			// If any JalneLio discount type is disabled on the order, the order is left untouched.
			if (orderBuilder.Discounts.DisabledItems.Any(type => type is IJalneLioDiscountType))
			{
				return null;
			}

			// SingleOrDefault throws if two JalneLio items exist; removing before adding below
			// keeps at most one.
			var lastJalneLioDiscount = orderBuilder.Discounts.Items.OfType<JalneLioDiscountItem>().SingleOrDefault();
			var discountPercentExists = discountInfo != null && discountInfo.Percent != 0;

			if (!discountPercentExists && lastJalneLioDiscount == null)
			{
				return null;
			}

			// An unchanged percent is a no-op: an existing 10% with new 10% returns null, while
			// new 15% removes the 10% item and adds 15%.
			if (discountPercentExists && lastJalneLioDiscount != null && lastJalneLioDiscount.Percent == discountInfo.Percent)
			{
				return null;
			}

			Services.Data.Discounts.IDiscountItem discountItem = null;

			// Status is set to Active only after unfixing, and Closed is restored only after
			// fixing, so the remove and add run on an open order.
			var isOrderClosed = orderBuilder.Status == OrderStatus.Closed;
			if (isOrderClosed)
			{
				((DiscountsContainer)orderBuilder.Discounts).UnfixAppliedDiscounts();
				orderBuilder.Status = OrderStatus.Active;
			}
			if (lastJalneLioDiscount != null)
            {
				ServiceFactory.Instance.Discounts.RemoveOrderDiscountItem(orderBuilder, lastJalneLioDiscount, null);
			}
			// With null info or 0%, the method only removes, and null is returned.
			if (discountPercentExists)
			{
				var jalneLioCard = new CashServer.Data.JalneLioCard(discountInfo.Name, discountInfo.Percent);
				discountItem = ServiceFactory.Instance.Discounts.CreateDiscountItemForJalneLioCard(jalneLioCard, Services.Data.Discounts.DiscountSource.ExplicitlySpecified);
				ServiceFactory.Instance.Discounts.AddOrderDiscountItem(orderBuilder, discountItem, true);
			}

			if (isOrderClosed)
			{
				((DiscountsContainer)orderBuilder.Discounts).FixAppliedDiscounts(
					ServiceFactory.Instance.Discounts.ApplyDiscounts(orderBuilder));
				orderBuilder.Status = OrderStatus.Closed;
			}
			return discountItem;
		}
	}
}
