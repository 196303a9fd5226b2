/*
 * Identifies a customer by an external id and the kind of that id (card number, phone, barcode and
 * so on), checking both when built from the public constructor. Equals and GetHashCode give value
 * equality over the pair, so identities with the same id and kind match as dictionary keys.
 * PrintableExternalId gives the form shown on screen.
 */
using System;
using jalneLio.Service.Contracts.Front.Data;
using Brarovo.Framework.Common;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    /// <summary>
    /// Класс, идентифицирующий карту / телефон (внешний идентификатор пользователя).
    /// </summary>
    [CashServerDataClass]
    public sealed class JalneLioCardIdentity
    {
        private readonly string externalId;

        private readonly JalneLioExternalIdType externalIdType;

        public string ExternalId
        {
            get { return externalId; }
        }

        public JalneLioExternalIdType ExternalIdType
        {
            get { return externalIdType; }
        }

        public string PrintableExternalId
        {
            get
            {
                // Only card numbers are masked through CardUtils.MaskCardTrack; a phone number or
                // barcode is returned in full.
                return ExternalIdType == JalneLioExternalIdType.CardNumber
                    ? CardUtils.MaskCardTrack(ExternalId)
                    : ExternalId;
            }
        }

        private JalneLioCardIdentity()
        {
        }

        public JalneLioCardIdentity(string externalId, JalneLioExternalIdType externalIdType)
        {
            // Null, empty and whitespace-only ids are all rejected before anything is stored.
            if (externalId.IsNullOrWhiteSpace())
            {
                throw new ArgumentOutOfRangeException("externalId", externalId, "externalId cannot be null or whitespace string");
            }

            // Only these six kinds are accepted; any other value of the enum, including an integer
            // cast to it, throws.
            if (externalIdType != JalneLioExternalIdType.PhoneNumber &&
                externalIdType != JalneLioExternalIdType.CardNumber &&
                externalIdType != JalneLioExternalIdType.Barcode &&
                externalIdType != JalneLioExternalIdType.Qr &&
                externalIdType != JalneLioExternalIdType.Default &&
                externalIdType != JalneLioExternalIdType.LpcSticker)
            {
                throw new ArgumentOutOfRangeException("externalIdType", externalIdType, "externalIdType should be either Phone or MagnetCard or barcode");
            }

            this.externalIdType = externalIdType;
            this.externalId = externalId;
        }

        private bool Equals(JalneLioCardIdentity other)
        {
            if (other == null)
            {
                return false;
            }
            
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            
            // The ids are compared as strings with ordinal, case-sensitive equality, so "AB12" and
            // "ab12" are different identities.
            return Equals(other.externalId, externalId) && Equals(other.externalIdType, externalIdType);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Exact type check; the class is sealed, so this matches only JalneLioCardIdentity
            // itself.
            if (obj.GetType() != typeof(JalneLioCardIdentity))
            {
                return false;
            }

            return Equals((JalneLioCardIdentity)obj);
        }

        public override int GetHashCode()
        {
            // Both parts come from the same fields Equals compares, so equal identities always
            // hash alike; the 397 factor spreads the id hash before the kind is mixed in.
            return externalId.GetHashCode()*397 ^ externalIdType.GetHashCode();
        }
    }
}
