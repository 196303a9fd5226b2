/*
 * Converts the JalneLio external ID type to and from the service's user search scope, and to the
 * max-payment-request ID type. The first two conversions are inverses over their five named
 * values. The third merges both barcode kinds into one. Every unknown value throws
 * InvalidEnumArgumentException carrying its numeric value and enum type.
 */
using System.ComponentModel;
using jalneLio.Service.Contracts.Front.Data;
using jalneLio.Service.Contracts.Front.Data.Guests;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Extensions
{
	/// <summary>Класс расширений для <see cref="JalneLioExternalIdType" />.</summary>
	static class JalneLioExternalIdTypeExtensions
	{
		/// <summary>Конвертировать в <see cref="UserSearchScope" />.</summary>
		public static UserSearchScope ToUserSearchScope(this JalneLioExternalIdType jalneLioExternalIdType)
		{
			// Each named value has its own scope, so converting to a scope and back returns the
			// same value, e.g. BarcodeNumpad to BarcodeNumpad and back.
			switch (jalneLioExternalIdType)
			{
				case JalneLioExternalIdType.PhoneNumber:
					return UserSearchScope.PhoneNumber;
				case JalneLioExternalIdType.CardNumber:
					return UserSearchScope.CardNumber;
				case JalneLioExternalIdType.Qr:
					return UserSearchScope.Qr;
				case JalneLioExternalIdType.Barcode:
					// Barcode maps to the BarcodeString scope, not to a same-named member.
					return UserSearchScope.BarcodeString;
				case JalneLioExternalIdType.BarcodeNumpad:
					return UserSearchScope.BarcodeNumpad;
				default:
					throw new InvalidEnumArgumentException(nameof(jalneLioExternalIdType), (int) jalneLioExternalIdType, typeof (JalneLioExternalIdType));
			}
		}

		/// <summary>Конвертировать в <see cref="JalneLioExternalIdType" />.</summary>
		public static JalneLioExternalIdType ToJalneLioExternalIdType(this UserSearchScope userSearchScope)
		{
			// Only the five named scopes convert; any other value, combined or undefined, reaches
			// default and throws.
			switch (userSearchScope)
			{
				case UserSearchScope.PhoneNumber:
					return JalneLioExternalIdType.PhoneNumber;
				case UserSearchScope.CardNumber:
					return JalneLioExternalIdType.CardNumber;
				case UserSearchScope.Qr:
					return JalneLioExternalIdType.Qr;
				case UserSearchScope.BarcodeString:
					return JalneLioExternalIdType.Barcode;
				case UserSearchScope.BarcodeNumpad:
					return JalneLioExternalIdType.BarcodeNumpad;
				default:
					throw new InvalidEnumArgumentException(nameof(userSearchScope), (int) userSearchScope, typeof (UserSearchScope));
			}
		}

		/// <summary>Конвертировать в <see cref="MaxPaymentRequestUserIdType" />.</summary>
		public static MaxPaymentRequestUserIdType ToMaxPaymentRequestUserIdType(this JalneLioExternalIdType jalneLioExternalIdType)
		{
			// Both barcode kinds map to the string barcode type. Any other value throws.
			switch (jalneLioExternalIdType)
			{
				case JalneLioExternalIdType.PhoneNumber:
					return MaxPaymentRequestUserIdType.PhoneNumber;
				case JalneLioExternalIdType.CardNumber:
					return MaxPaymentRequestUserIdType.CardNumber;
				case JalneLioExternalIdType.Qr:
					return MaxPaymentRequestUserIdType.Qr;
				case JalneLioExternalIdType.Barcode:
				case JalneLioExternalIdType.BarcodeNumpad:
					return MaxPaymentRequestUserIdType.BarcodeString;
				default:
					throw new InvalidEnumArgumentException(nameof(jalneLioExternalIdType), (int) jalneLioExternalIdType, typeof (JalneLioExternalIdType));
			}
		}
	}
}
