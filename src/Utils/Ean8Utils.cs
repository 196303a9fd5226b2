using System;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Barcodes;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Utils
{
	/// <summary>
	/// Утилитный класс для преобразования и форматирования штрих-кодов EAN-8
	/// </summary>
	internal static class Ean8Utils
	{
		/// <summary>
		/// Преобразует 6-значный код в штрих-код EAN-8 jalneLio, добавляя префикс из настроек и контрольную цифру
		/// </summary>
		/// <param name="barcode">Сканируемый штрих-код</param>
		/// <param name="result">Выходной параметр, содержит результирующий штрих-код jalneLio</param>
		public static bool TryConvertToBraratroEan8(this string barcode, out string result)
		{
			// The input is echoed back on every failure path, so callers can use result whether or
			// not conversion happened.
			result = barcode;
			// Without a configured prefix no short code is treated as a jalneLio barcode.
			if (string.IsNullOrEmpty(FrontSettings.Instance.Settings.BarcodePrefix))
			{
				return false;
			}
			// Only exactly six characters qualify; the prefix plus the check digit completes the
			// EAN-8.
			if (!string.IsNullOrEmpty(barcode) && barcode.Length == 6)
			{
				result = FrontSettings.Instance.Settings.BarcodePrefix + barcode;
				result += BarcodeEan8.GetCheckSum(result);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Форматирует штрих-код в строку, разбивая его на группы по 3 символа, разделённые пробелом
		/// </summary>
		/// <param name="barcode">Входной штрих-код</param>
		public static string FormatBarcode(this string barcode)
		{
			// Splits into groups of three from the left, so "12345678" becomes "123 456 78".
			var result = String.Empty;
			// A null argument never equals String.Empty, so this loop expects a non-null barcode.
			while (barcode != String.Empty)
			{
				if (barcode.Length < 3)
				{
					result += barcode;
					break;
				}
				// Each full group gets a trailing space, which the final TrimEnd removes when the
				// length is a multiple of three.
				result += barcode.Substring(0, 3) + " ";
				barcode = barcode.Substring(3);
			}
			return result.TrimEnd();
		}
	}
}
