/*
 * Accrues loyalty bonuses for a closed or closing order through the service facade. It stops early
 * when the order has no loyalty payment type, contains a replenishment item, or has other bonuses
 * that may not be combined. Otherwise it builds a request from the order, the card identity on the
 * order's loyalty bonus item and the bonus sum, adding delivery details for delivery orders. A
 * non-null result is written back into that bonus item as operation id, sum and optional cheque
 * footer.
 */
using System.Linq;
using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
using Brarovo.CashServer.PaymentSystem.jalneLio.OrderItems;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.Extensions;
using Brarovo.Framework.Common;
using jalneLio.Service.Contracts.Front.Data;
using log4net;
using System;
using System.Xml.Serialization;
using Brarovo.CashServer.Services.Data.Deliveries;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
	internal static class JalneLioBonusProcessor
	{
		private static readonly LogWrapper logWrapper = new LogWrapper(typeof(JalneLioBonusProcessor));

		private static ILog Log => logWrapper.Log;

		/// <summary>
		///     Выполняет обработку бонусов Plazius.
		/// </summary>
		/// <param name="order">Заказ.</param>
		public static void Process(IBaseOrder order)
		{
			if (order == null)
			{
				throw new ArgumentNullException(nameof(order));
			}

			Log.Info("Plazius bonus processing started");

			var jalneLioPaymentType = JalneLioCommon.GetPaymentTypeFromOrderOrDefault(order.GetPaymentItems());
			if (jalneLioPaymentType == null)
			{
				Log.Info("No Plazius payment types in order");
				return;
			}

			// Orders that top up a balance get no bonus accrual.
			var hasReplenishmentItem = order.Items.OfType<IServiceOrderItem>()
				.Select(serviceItem => serviceItem.Data)
				.OfType<JalneLioReplenishmentData>()
				.Any();
			if (hasReplenishmentItem)
			{
				Log.Debug("Order contains JalneLioReplenishmentOrderItem");
				return;
			}

			if (order.HasOtherThanJalneLioBonuses() && !JalneLioConfig.CombineWithOtherBonuses)
			{
				Log.DebugFormat("Has other bonuses {0}, combine with other bonuses {1}",
					order.HasOtherThanJalneLioBonuses(),
					JalneLioConfig.CombineWithOtherBonuses);
				return;
			}

			var sumForBonus = order.GetOrderSumForBonus();
			// A negative sum is clamped to zero and logged as a warning; for example, -12.50 is
			// sent as 0.
			if (sumForBonus < 0)
			{
				Log.WarnFormat("Processing bonus, sum=[{0}]", sumForBonus);
				sumForBonus = 0;
			}
			else
			{
				Log.DebugFormat("Processing bonus, sum=[{0}]", sumForBonus);
			}

			// Relies on the order holding a loyalty bonus item with a card identity, as both are
			// dereferenced below.
			var bonus = order.BonusItems.GetJalneLioBonus();

			Log.DebugFormat("Recieved card info. CardExternalId=[{0}]", bonus.JalneLioCardIdentity.PrintableExternalId);
			var orderRequest = order.ToJalneLioRequestInfo(jalneLioPaymentType, bonus.JalneLioCardIdentity.ExternalId,
				bonus.JalneLioCardIdentity.ExternalIdType);
			// Sum and discounts replace what the shared request builder set, so accrual uses the
			// clamped bonus sum.
			orderRequest.Sum = sumForBonus;
			orderRequest.DiscountsInfo = order.GetAppliedDiscountsInfoJson();

			var deliveryOrder = order as IDeliveryOrder;
			// Delivery orders also carry the delivery type and the delivery details taken from the
			// full order info.
			if (deliveryOrder != null)
			{
				orderRequest.OrderType = JalneLioOrderType.Delivery;
				orderRequest.Delivery = order.CreateJalneLioOrderInfo(jalneLioPaymentType).Delivery;
			}

			var operationResult = JalneLioServiceFacade.Instance.AddBonus(orderRequest);
			// Null covers both failure and deferred processing; the bonus item is then left
			// unchanged.
			if (operationResult == null)
			{
				Log.Debug("Plazius bonus failed or will be process later");
				return;
			}

			bonus.OperationId = operationResult.OperationId;
			bonus.OperationSum = operationResult.OperationSum;

			// The footer is set only when one arrives, so otherwise any earlier comment on the
			// bonus stays.
			if (!operationResult.ChequeFooterXml.IsNullOrEmpty())
			{
				Log.Info("ChequeComment recieved");
				bonus.ChequeComment = JalneLioChequeSubscriber.GetPreparedChequeFooter(operationResult.ChequeFooterXml);
			}

			Log.DebugFormat("Plazius bonus success. Operation id = [{0}]", bonus.OperationId);
		}
	}
}
