/*
 * Decides whether a swiped card's second track is an Evtazo card, and builds its identity when it
 * is. An EAN-13 track qualifies only if it starts with one of the configured barcode prefixes. Any
 * other track must begin with 16 digits whose first six, the BIN, appear in the configured bonus
 * or payment lists. Bonus cards keep the PAN as the identifier and show a derived EAN-13. Payment
 * cards are identified by a SHA-1 based hash and show their last five digits.
 */
using System;
using System.Linq;
using log4net;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Barcodes;
using Brarovo.Framework.Common.CardProcessor;
using Brarovo.CashServer.Services.Data;
using System.Text;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Evtazo
{
	/// <summary>
	/// Класс для обработки считанных карт Связной
	/// </summary>
	internal sealed class EvtazoCardParser : BaseCardParser
	{
		private const int PanLength = 16;
		private const int BinLength = 6;

		private readonly ILog Log = LogFactory.Instance.GetLogger<EvtazoCardParser>();

		/// <summary>
		/// Returns null for tracks that are not Evtazo cards, so other parsers can still try
		/// them.
		/// </summary>
		public override ICardInfo Parse(MagnetTrackData trackData)
		{
			var card = ParseEvtazoCard(trackData);
			if (card == null) return null;
			Log.InfoFormat("Evtazo card slided, printable number: {0}, type: {1}", 
				card.Identity.PrintableUserId, card.Identity.IdentityType);
			return card;
		}

		private static EvtazoCard ParseEvtazoCard(MagnetTrackData trackData)
		{
			// Дорожка может быть пустой
			var track2 = trackData.Track2;
			// An empty second track is not a Evtazo card.
			if (string.IsNullOrEmpty(track2)) return null;
			
			// Pan длины 16 или штрихкод EAN-13
			if (BarcodeEan13.IsValid(track2))
			{
				var bc = new BarcodeEan13(track2);
				// The prefix is matched against the whole barcode, check digit included; an empty
				// configured prefix would match every EAN-13.
				var containsPrefix = JalneLioFrontConfig.Instance.EvtazoBarcodePrefixes
					.Any(prefix => bc.BarcodeString.StartsWith(prefix));
				return containsPrefix 
					? new EvtazoCard(new EvtazoIdentity(bc.BarcodeString, bc.BarcodeString, EvtazoIdentityType.Barcode)) 
					: null;
			}
			
			// Дорожка короче, чем PAN-номер карты
			if (track2.Length < PanLength) return null; 
			
			// Only the first 16 characters matter, so data after the PAN on the track, such as a
			// separator and expiry, is ignored.
			var pan = track2.Substring(0, PanLength);
			if (!IsCorrectPan(pan)) return null;

			var bin = GetBinFromPan(pan);
			// The bonus list is checked first, so a BIN present in both lists yields a Pan
			// identity, never a hash.
			return JalneLioFrontConfig.Instance.EvtazoBonusBins.Contains(bin)
				? new EvtazoCard(new EvtazoIdentity(pan, Ean(pan), EvtazoIdentityType.Pan)) 
				: JalneLioFrontConfig.Instance.EvtazoPaymentBins.Contains(bin)
					? new EvtazoCard(new EvtazoIdentity(Hash(pan), pan.Substring(pan.Length - 5), EvtazoIdentityType.PanHash))
					: null;
		}

		public override string CardType => EvtazoCard.Type;
		
		/// <summary>
		/// The preconditions repeat the caller's checks, so a call outside the bonus-card path
		/// fails loudly instead of producing a number.
		/// </summary>
		private static string Ean(string pan)
		{
			if (pan == null) throw new ArgumentNullException("pan");
			if (!IsCorrectPan(pan)) throw new ArgumentException("Argument is not correct PAN number.", "pan");
			if (!JalneLioFrontConfig.Instance.EvtazoBonusBins.Contains(GetBinFromPan(pan))) throw new ArgumentException("Ean can be called only for non cash cards.", "pan");
			var bytes = new byte[13];
			bytes[0] = 2;
			bytes[1] = 9;
			bytes[2] = 8;
			// Copies the nine PAN digits after the BIN (indexes 6 to 14) into positions 3 to 11;
			// the last PAN digit is not used.
			for (var i = 0; i < 9; i++)
			{
				bytes[i + 3] = (byte)(pan[BinLength + i] - '0');
			}
			var sum = 0;
			for (var i = 0; i < 12; i++)
			{
				// Weights alternate 1,3 starting from the first digit; the check digit brings the
				// weighted sum up to a multiple of ten.
				sum += i % 2 == 0 ? bytes[i] : bytes[i] * 3;
			}
			// The outer modulo keeps the digit in 0–9: a sum of 27 gives (10-7)%10 = 3, while a
			// sum of 30 gives (10-0)%10 = 0 rather than 10.
			bytes[12] = (byte)((10 - sum % 10) % 10);
			var sb = new StringBuilder();
			foreach (var b in bytes)
			{
				sb.Append(b.ToString());
			}
			return sb.ToString();
		}

		/// <summary>
		/// The result is 31 characters: ten hex characters of the BIN's SHA-1, a colon, then twenty
		/// of the full PAN's SHA-1.
		/// </summary>
		private static string Hash(string pan)
		{
			if (pan == null) throw new ArgumentNullException("pan");
			if (!IsCorrectPan(pan)) throw new ArgumentException("Argument is not correct PAN number.", "pan");
			var bin = GetBinFromPan(pan);
			return string.Format("{0}:{1}", Sha1(bin).Substring(0, 10), Sha1(pan).Substring(0, 20));
		}

		private static string Sha1(string str)
		{
			if (str == null) throw new ArgumentNullException("str");
			using (var sha1 = new System.Security.Cryptography.SHA1Managed())
			{
				var buffer = System.Text.Encoding.ASCII.GetBytes(str);
				sha1.ComputeHash(buffer);
				// BitConverter yields uppercase hex pairs joined by dashes; removing them leaves
				// 40 characters for SHA-1's 20 bytes.
				return BitConverter.ToString(sha1.Hash).Replace("-", "");
			}
		}

		private static bool IsCorrectPan(string pan)
		{
			// The caller must pass a non-null string, since Length is read without a check.
			return pan.Length == PanLength && pan.All(char.IsDigit);
		}

		private static string GetBinFromPan(string pan)
		{
			return pan.Substring(0, BinLength);
		}
	}
}
