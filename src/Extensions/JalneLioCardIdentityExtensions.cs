using jalneLio.Service.Contracts.Front.Data;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Extensions
{
	/// <summary>
	/// Класс расширений для <see cref="JalneLioCardIdentity" />.
	/// </summary>
	static class JalneLioCardIdentityExtensions
	{
		/// <summary>
		/// Получить внешний ИД карты (или значение по умолчанию).
		/// </summary>
		/// <param name="jalneLioCardIdentity">Идентификатор карты jalneLio.</param>
		/// <returns>Внешний Id карты.</returns>
		public static string ExternalIdOrDefault(this JalneLioCardIdentity jalneLioCardIdentity)
        {
			return jalneLioCardIdentity?.ExternalId;
        }

		/// <summary>
		/// Получить печатный внешний ИД карты (или значение по умолчанию).
		/// </summary>
		/// <param name="jalneLioCardIdentity">Идентификатор карты jalneLio.</param>
		/// <returns>Печатный внешний Id карты.</returns>
		public static string PrintableExternalIdOrDefault(this JalneLioCardIdentity jalneLioCardIdentity)
        {
			return jalneLioCardIdentity?.PrintableExternalId;
		}

		/// <summary>
		/// Получить тип id карты (или значение по умолчанию).
		/// </summary>
		/// <param name="jalneLioCardIdentity">Идентификатор карты jalneLio.</param>
		/// <returns>Тип id карты.</returns>
		public static JalneLioExternalIdType ExternalIdTypeOrDefault(this JalneLioCardIdentity jalneLioCardIdentity)
        {
			// A null identity, or one with no identifier type, is treated as a phone number rather
			// than failing.
			return jalneLioCardIdentity?.ExternalIdType ?? JalneLioExternalIdType.PhoneNumber;
		}
    }
}
