/*
 * Looks up a swiped card's preliminary-payment info by its track 2. The search covers both the
 * card-number and barcode-string scopes. It declines with null when JalneLio is unconfigured or
 * unavailable, or when track 2 is empty. Service failures are logged and surface as
 * CardParserException.
 */
using System;
using Brarovo.CashServer.Services.Data;
using Brarovo.Front.Common.Core.CardProcessor.CardParser;
using Brarovo.Front.Controllers.Core;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Front.Localization.Resources;
using GuestSearchScope = jalneLio.Service.Contracts.Front.Data.UserSearchScope;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Discounts
{
	/// <summary>
	/// Парсер карт предварительной оплаты.
	/// </summary>
	sealed class JalneLioPreliminaryPaymentsCardParser : BaseCardParser
	{
        private static readonly LogWrapper LogWrapper = new LogWrapper(typeof(JalneLioPreliminaryPaymentsCardParser));

		private static log4net.ILog Log => LogWrapper.Log;

		/// <summary>
		/// Public so other code can name this parser type; CardType returns it.
		/// </summary>
		public const string ParserType = "JalneLioPreliminaryPayments";

		public override string CardType => ParserType;

		public override ICardInfo Parse(MagnetTrackData trackData)
		{
			if (!JalneLioCommon.IsJalneLioConfigured() || !JalneLioServiceFacade.Instance.IsJalneLioAvailable())
			{
				return null; // Null - means not current parser
			}
			if (string.IsNullOrEmpty(trackData.Track2))
			{
				return null;
			}

			// Whatever the service returns, null included, is the parse result.
			return Controller.ViewManager.ExecuteWithProgressBar(() =>
			{
				try
				{
					// Пока считаем, что считываются только карты. Для токенов
					// есть штатные механизмы их обработки.
					return JalneLioServiceFacade.Instance.GetCardInfoForNumber(trackData.Track2, GuestSearchScope.CardNumber | GuestSearchScope.BarcodeString);
				}
				catch (Exception exception)
				{
					Log.Error(exception);
					// The original exception is only logged; callers see a generic localized
					// message.
					throw new CardParserException(JalneLioLocalResources.UnknownServiceFailedError);
				}
			}, JalneLioLocalResources.RequestingJalneLioCardInfo);
		}
	}
}
