using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using jalneLio.Service.Contracts.Front.Data.CardMask;
using Brarovo.Framework.Data;
using Brarovo.Framework.Xml;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
	/// <summary>
	/// Front-office settings received from the loyalty service, kept as one instance and persisted
	/// to FrontSettings.xml.
	/// </summary>
	public sealed class FrontSettings
	{
		private static readonly object SyncObj = new object();

		/// <summary>
		/// Lazy&lt;T&gt; with its default mode runs Load once, even when several threads read
		/// Instance at the same time.
		/// </summary>
		private static readonly Lazy<FrontSettings> LazyInstance = new Lazy<FrontSettings>(Load);

		[XmlElement]
		public FrontSettingsImpl Settings { get; set; }

		private FrontSettings()
		{
			Settings = new FrontSettingsImpl();
		}

		public static FrontSettings Instance => LazyInstance.Value;

		private static string FullFileName => Path.Combine(JalneLioCommon.GetPluginStorageDirectory(),
			"FrontSettings.xml");

		public void Update(global::jalneLio.Service.Contracts.Front.Data.FrontSettings frontSettingsDto)
		{
			lock (SyncObj)
			{
				var localSettings = Settings;
				localSettings.MinDenominationForChange = frontSettingsDto.MinDenominationForChange;
				localSettings.SuggestReplenishForChange = frontSettingsDto.SuggestReplenishForChange;
				localSettings.PromoCodeTtl = frontSettingsDto.PromoCodeLifetime;
				localSettings.BarcodePrefix = frontSettingsDto.BarcodePrefix;
				// A null mask list from the service clears the stored masks instead of keeping the
				// old ones. Each mask is copied into the local CardMask type so it can be
				// serialised.
				localSettings.CardMasks = (frontSettingsDto.CardMasks ?? new CardMaskInfo[0])
					.Select(cardMask => new CardMask
					{
						MaskType = cardMask.MaskType,
						CardNumberMask = cardMask.CardNumberMask
					}).ToList();

				// Saving inside the lock writes every field from a single update to the file
				// together.
				Save();
			}
		}

		private void Save()
		{
			SafeObjectStateSaver.SaveToFile(FullFileName, this);
		}

		private static FrontSettings Load()
		{
			if (SafeObjectStateSaver.TryLoadFromFileSafe(FullFileName, out FrontSettings settingsToLoad) !=
				LoadState.Success)
			{
				settingsToLoad = new FrontSettings();
			}

			// Saving right after loading recreates a missing or unreadable file with defaults.
			settingsToLoad.Save();
			return settingsToLoad;
		}
	}

	public class FrontSettingsImpl
	{
		/// <summary>
		///     Время жизни промокода.
		/// </summary>
		[XmlElement]
		[TypeConverter(typeof(SerializableTimeSpanConverter))]
		public SerializableTimeSpan PromoCodeTtl { get; set; }

		/// <summary>
		///     Предлагать ли кассиру пополнить сдачу.
		/// </summary>
		[XmlElement]
		public bool SuggestReplenishForChange { get; set; }

		/// <summary>
		///     Минимальный номинал банкноты для пополнения сдачи.
		/// </summary>
		[XmlElement]
		public int MinDenominationForChange { get; set; }

		/// <summary>
		///     Префикс для баркодов plazius
		/// </summary>
		[XmlElement]
		public string BarcodePrefix { get; set; }

		/// <summary>
		///     Маски карт, которые должны минимально соответствовать ISO/IEC 7813 (19 или меньше цифр, max 8 для штрихкодов).
		/// </summary>
		[XmlElement]
		public List<CardMask> CardMasks { get; set; }

		/// <summary>
		/// Defaults used when no file can be loaded: a 15-minute promo-code lifetime, barcode
		/// prefix "5", change replenishment off, and no card masks. With no masks, the card parser
		/// recognises prefixed EAN-8 barcodes instead of matching masks.
		/// </summary>
		public FrontSettingsImpl()
		{
			MinDenominationForChange = 0;
			SuggestReplenishForChange = false;
			PromoCodeTtl = TimeSpan.FromMinutes(15);
			BarcodePrefix = "5";
			CardMasks = new List<CardMask>();
		}
	}

	public class CardMask
	{
		/// <summary>
		///     Тип маски карты.
		/// </summary>
		[XmlElement]
		public CardMaskInfoType MaskType { get; set; }

		/// <summary>
		///     Шаблон номера карты, может содержать обычные символы и постоянные символы (литералы) для определения формата числа,
		///     такие как , , e,n, ., -, /, *, \, (, ), [, ], {, }
		///     "c" - буквы в верхнем и в нижнем регистре (только для дисконтных карт), любой другой литерал - цифра преобразуемая
		///     к заглавной и обратно.
		/// </summary>
		[XmlElement]
		public string CardNumberMask { get; set; }
	}
}
