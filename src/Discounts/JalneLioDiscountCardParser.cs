/*
 * Reads track 2 of a swiped card and asks the JalneLio service for the discount that applies to
 * the currently selected order, then turns the answer into card info. A null result means this
 * parser does not take the card. Checks run in order: service readiness, empty track, mute
 * setting, selected order, service answer. Non-empty RMS discount codes win over a percent
 * discount. Only a non-zero percent discount becomes a card, and other outcomes post a warning.
 */
using System;
using System.Linq;
using Brarovo.CashServer.Data;
using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.Front.Common.Core.CardProcessor.CardParser;
using Brarovo.Front.Controllers.Core;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Discounts
{
	/// <summary>
	/// Парсер карт данного платежного провайдера.
	/// </summary>
	sealed class JalneLioDiscountCardParser : BaseCardParser
	{
        private static readonly LogWrapper LogWrapper = new LogWrapper(typeof(JalneLioDiscountCardParser));

		private static log4net.ILog Log => LogWrapper.Log;

		public override string CardType => "discount";

		public override ICardInfo Parse(MagnetTrackData trackData)
		{
			// The payment type is read before the readiness checks and used only later to build
			// the request.
			var paymentType = JalneLioCommon.GetDefaultJalneLioPaymentType();
			if (!JalneLioCommon.IsJalneLioConfigured() || !JalneLioServiceFacade.Instance.IsJalneLioAvailable())
			{
				return null; // Null - means not current parser
			}
			if (string.IsNullOrEmpty(trackData.Track2))
			{
				return null;
			}
			if (JalneLioFrontConfig.Instance.MuteForPlatiusApiPlugin)
			{
				// в отключенном режиме не считываем карту
				// но реагируем на нажатие ручного ввода карты
				return null;
			}

			// Without a selected order, or without its entity in FrontEntities, no request can be
			// built, so the card is declined.
			var selectedOrder = Front.Model.ModelFactoryBase.Instance.AllOrders.SelectedOrderInfo;
			if (selectedOrder == null)
            {
				return null;
            }
			var orderEntity = Services.FrontEntities.TryGet<IBaseOrderEntity>(selectedOrder.Id);
            if (orderEntity == null)
            {
				return null;
            }
			// Track 2 is sent as the card-number external ID for this order.
			var request = orderEntity.ToJalneLioRequestInfo(
				paymentType,
				trackData.Track2,
				global::jalneLio.Service.Contracts.Front.Data.JalneLioExternalIdType.CardNumber);

			var cardInfo = Front.Controllers.Core.Controller.ViewManager.ExecuteWithProgressBar(() =>
			{
				try
				{
					return JalneLioServiceFacade.Instance.GetDiscount(request);
				}
				catch (Exception exception)
				{
					Log.Error(exception);
					// Any service failure is logged in full and replaced by a CardParserException
					// with a generic localized message; the original exception is not rethrown.
					throw new CardParserException(JalneLioLocalResources.UnknownServiceFailedError);
				}
			}, JalneLioLocalResources.RequestingJalneLioCardInfo);
			if (cardInfo == null)
			{
				return null;
			}

			// The identity is added to the order before the discount is checked, so it stays
			// recorded even when a later branch returns null.
			orderEntity.Builder.AddOrUpdateJalneLioBonus(cardInfo.Identity);

			Log.InfoFormat("Card [{0}] parsed. Result [{1}]", trackData, cardInfo);

			// If any RMS codes come back, they decide the result and DiscountInfo is not examined.
			if (cardInfo.RmsDiscountCodes != null && cardInfo.RmsDiscountCodes.Any())
			{
				// обрабатываем скидки
				Log.Debug("Proposed discounts: " + string.Join(", ", cardInfo.RmsDiscountCodes));
				return new JalneLioCardWithRmsDiscounts(cardInfo.RmsDiscountCodes);
			}
			if (cardInfo.DiscountInfo == null)
			{
				PostDiagnosticMessage(JalneLioLocalResources.DiscountProgramNotActiveNotification);
				return null;
			}
			// Only percent discounts can become a card; any other kind posts a warning, is logged,
			// and yields null.
			if (cardInfo.DiscountInfo.Kind != DiscountKind.Percent)
			{
				PostDiagnosticMessage(JalneLioLocalResources.NotSupportedDiscountTypeNotification);
				Log.WarnFormat("DiscountKind {0} not supported.", cardInfo.DiscountInfo.Kind);
				return null;
			}
			// A 0% discount posts a warning and yields null, so a card worth nothing is never
			// applied.
			if (cardInfo.DiscountInfo.Percent == 0)
			{
				PostDiagnosticMessage(JalneLioLocalResources.ZeroDiscountTypeNotification);
				Log.InfoFormat("Card [{0}] skipped because no discount", cardInfo);
				return null;
			}
			return new CashServer.Data.JalneLioCard(cardInfo.DiscountInfo.Name, cardInfo.DiscountInfo.Percent);
		}

		private static void PostDiagnosticMessage(string message)
		{
			// Warnings go to the shared message list and are removed after the common interval.
			Services.Messages.AddWarningMessage(
				message,
				MessagesResources.jalneLio,
				CommonConstants.RemoveWarningMessagesInterval);
		}
	}
}
