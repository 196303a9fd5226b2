/*
 * Decides whether a scanned track or barcode is a card for the loyalty service and turns it into
 * card info. Parse classifies the input from markers in Track1, then filters Track2 by the
 * configured barcode prefix and the card masks from FrontSettings. Depending on service
 * availability it then builds an offline card or queries the service. Outside an order the query
 * is a plain card lookup; inside an order it is a discount request built from that order. Parse
 * returns null to decline input and throws CardParserException when the online lookup fails or
 * finds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.Extensions;
using Brarovo.Front.Api;
using Brarovo.Front.Common.Core.CardProcessor.CardParser;
using Brarovo.Front.Common.Ui.MvcFramework.ModelInterfaces.Orders;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Barcodes;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.Front.Controllers.Core;
using Brarovo.Front.Localization;
using Resources = Brarovo.Front.Localization.Resources;
using Brarovo.Front.Model;
using jalneLio.Service.Contracts.Front.Data;
using jalneLio.Service.Contracts.Front.Data.CardMask;
using log4net;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
	internal sealed class JalneLioAuthorizedParser : BaseCardParser
	{
		private static readonly LogWrapper LogWrapper = new LogWrapper(typeof(JalneLioAuthorizedParser));

		private static ILog Log => LogWrapper.Log;

		public override ICardInfo Parse(MagnetTrackData trackData)
		{
			// Only Track2 is matched against masks and the prefix; Track1 is used only to detect
			// the QR or barcode marker.
			var cardTrack = trackData.Track2;
			var externalIdType = GetExternalIdType(trackData);

			if (!JalneLioCommon.IsJalneLioConfigured() || string.IsNullOrEmpty(cardTrack))
			{
				return null;
			}

			// Tracks matching this pattern are declined before any logging or lookup.
			if (CardMaskExtension.PlastekCardTrackPattern.IsMatch(cardTrack))
			{
				return null;
			}

			Log.InfoFormat("Processing card [{0}].", trackData);

			var jalneLioSettingsCardMasks = FrontSettings.Instance.Settings.CardMasks;

			// A barcode not in the prefixed EAN-8 form becomes a card number if all barcodes are
			// accepted or a barcode-type mask matches, and is declined otherwise. A barcode in
			// that form keeps the Barcode type.
			if (externalIdType == JalneLioExternalIdType.Barcode)
			{
				if (!IsJalneLioBarcode(cardTrack))
				{
					if (JalneLioFrontConfig.Instance.ProcessAllBarcodes || jalneLioSettingsCardMasks.Any(mask =>
						mask.MaskType == CardMaskInfoType.CardBarcodeMask && mask.IsMatch(cardTrack)))
					{
						Log.Info("Barcode accepted as card.");
						externalIdType = JalneLioExternalIdType.CardNumber;
					}
					else
					{
						Log.Info("Barcode skipped: not in Plazius format and not card mask with CardBarcodeMask type.");
						return null;
					}
				}
			}

			// With masks configured, a track matching no mask is declined unless it is still a
			// Barcode, which at this point means it passed the prefix check; Qr input is checked
			// against the masks too. Without masks, a card number in the prefixed EAN-8 form is
			// switched to Barcode.
			if (jalneLioSettingsCardMasks.Any())
			{
				if (!jalneLioSettingsCardMasks.Any(cardMask => cardMask.IsMatch(cardTrack)) &&
				    externalIdType != JalneLioExternalIdType.Barcode)
				{
					Log.Info("Card ignored: it's not match any card masks.");
					return null;
				}
			}
			else
			{
				if (externalIdType == JalneLioExternalIdType.CardNumber && IsJalneLioBarcode(cardTrack))
				{
					// обратная совместимость
					Log.Info("Card track is on Plazius barcode format. ExternalIdType changed to Barcode.");
					externalIdType = JalneLioExternalIdType.Barcode;
				}
			}

			if (!JalneLioServiceFacade.Instance.IsJalneLioAvailable())
			{
				// карта не проверяется на валидность, выдается CardInfo
				return ProcessCardRollOffline(cardTrack, externalIdType, jalneLioSettingsCardMasks);
			}
			else
			{
				var braratroCard = ProcessCardRollOnline(cardTrack, externalIdType);
				// A null online result is reported as card not found rather than declined, so
				// another parser does not get the track.
				if (braratroCard == null)
				{
					throw new CardParserException(Resources.JalneLioLocalResources.JalneLioCardNotFound);
				}

				Log.InfoFormat("Card [{0}] parsed. Result [{1}]", trackData, braratroCard);
				return braratroCard;
			}
		}

		public override string CardType => "jalneLio";

		private static JalneLioCard ProcessCardRollOnline(string track, JalneLioExternalIdType externalIdType)
		{
			// With no selected order the service is asked for card info by number and search
			// scope; otherwise a discount request is built from the order entity.
			var orderModel = ModelFactoryBase.Instance.AllOrders.SelectedOrderInfo;
			JalneLioCard jalneLioCard;

			var jalneLioPaymentType = JalneLioParserContext.SelectedJalneLioPaymentType;

			if (orderModel == null)
			{
				jalneLioCard = Controller.ViewManager.ExecuteWithProgressBar(delegate
				{
					try
					{
						return JalneLioServiceFacade.Instance.GetCardInfoForNumber(track,
							externalIdType.ToUserSearchScope());
					}
					catch (Exception e)
					{
						Log.Error(e);
						throw new CardParserException(Resources.JalneLioLocalResources.UnknownServiceFailedError);
					}
				}, Resources.JalneLioLocalResources.RequestingJalneLioCardInfo, null, false);
			}
			else // в инвойс-окне, нужна кнопка списания бонусов
			{
				// The code is null when no loyalty payment type is selected in the parser context,
				// and it replaces whatever the request builder set.
				string paymentTypeCode = jalneLioPaymentType?.JalneLioPaymentCode;
				var request = Services.FrontEntities.Get<IBaseOrderEntity>(orderModel.Id)
					.ToJalneLioRequestInfo(jalneLioPaymentType, track, externalIdType);
				request.PaymentTypeCode = paymentTypeCode;
				jalneLioCard = Controller.ViewManager.ExecuteWithProgressBar(delegate
				{
					try
					{
						return JalneLioServiceFacade.Instance.GetDiscount(request);
					}
					catch (JalneLioException e)
					{
						Log.Error(e);
						throw new CardParserException(e.Message);
					}
					catch (Exception e)
					{
						Log.Error(e);
						throw new CardParserException(Resources.JalneLioLocalResources.UnknownServiceFailedError);
					}
				}, Resources.JalneLioLocalResources.RequestingJalneLioCardInfo, null, false);
			}

			return jalneLioCard;
		}

		private static ICardInfo ProcessCardRollOffline(string cardTrack, JalneLioExternalIdType cardExternalIdType,
			IEnumerable<CardMask> cardMasks)
		{
			// Offline, a track is declined when no masks exist, unless it is a barcode; when masks
			// exist, Parse has already filtered the track against them.
			if (!cardMasks.Any() && cardExternalIdType != JalneLioExternalIdType.Barcode)
			{
				Log.Info("Card ignored: Plazius is offline and no card masks defined.");
				return null;
			}

			var jalneLioCard = JalneLioCard.CreateOfflineCard(cardTrack, cardExternalIdType);
			Log.InfoFormat("Card parsed offline. Result [{0}]", jalneLioCard);
			return jalneLioCard;
		}

		private static JalneLioExternalIdType GetExternalIdType(MagnetTrackData trackData)
		{
			// Defaults to CardNumber, and the marker check ignores case: Track1 "<QRCODE..." gives
			// Qr, and "<barcode..." gives Barcode.
			var externalIdType = JalneLioExternalIdType.CardNumber;
			if (!string.IsNullOrEmpty(trackData.Track1))
			{
				if (trackData.Track1.ToLowerInvariant().StartsWith("<qrcode"))
				{
					externalIdType = JalneLioExternalIdType.Qr;
				}
				else if (trackData.Track1.ToLowerInvariant().StartsWith("<barcode"))
				{
					externalIdType = JalneLioExternalIdType.Barcode;
				}
			}

			return externalIdType;
		}

		private static bool IsJalneLioBarcode(string cardTrack)
		{
			var frontSettings = FrontSettings.Instance.Settings;
			// Needs a valid EAN-8, a non-empty prefix and a track starting with it; with the
			// default prefix "5", a valid EAN-8 beginning with 5 qualifies.
			return BarcodeEan8.IsValid(cardTrack) && !string.IsNullOrEmpty(frontSettings.BarcodePrefix) &&
			       cardTrack.StartsWith(frontSettings.BarcodePrefix);
		}
	}
}
