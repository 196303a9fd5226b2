using System;
using iikoNet.Service.Contracts.Front.Data;
using Brarovo.Framework.Common;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    /// <summary>
    /// Класс, идентифицирующий карту / телефон (внешний идентификатор пользователя).
    /// </summary>
    [CashServerDataClass]
    public sealed class IikoNetCardIdentity
    {
        private readonly string externalId;

        private readonly IikoNetExternalIdType externalIdType;

        public string ExternalId
        {
            get { return externalId; }
        }

        public IikoNetExternalIdType ExternalIdType
        {
            get { return externalIdType; }
        }

        public string PrintableExternalId
        {
            get
            {
                // Only magnetic card tracks are masked; phone numbers, barcodes and stickers are
                // shown as entered.
                return ExternalIdType == IikoNetExternalIdType.MagneticCard
                    ? CardUtils.MaskCardTrack(ExternalId)
                    : ExternalId;
            }
        }

        /// <summary>
        /// Leaves externalId null, so GetHashCode on an instance built this way throws until the
        /// fields are filled by deserialization.
        /// </summary>
        private IikoNetCardIdentity()
        {
        }

        public IikoNetCardIdentity(string externalId, IikoNetExternalIdType externalIdType)
        {
            if (externalId.IsNullOrWhiteSpace())
            {
                throw new ArgumentOutOfRangeException("externalId", externalId, "externalId cannot be null or whitespace string");
            }

            // Any other enum value, including ones added to the contract later, is rejected here.
            if (externalIdType != IikoNetExternalIdType.Phone &&
                externalIdType != IikoNetExternalIdType.MagneticCard &&
                externalIdType != IikoNetExternalIdType.Barcode &&
                externalIdType != IikoNetExternalIdType.LpcSticker)
            {
                throw new ArgumentOutOfRangeException("externalIdType", externalIdType, "externalIdType should be either Phone or MagnetCard or barcode");
            }

            this.externalIdType = externalIdType;
            this.externalId = externalId;
        }

        private bool Equals(IikoNetCardIdentity other)
        {
            if (other == null)
            {
                return false;
            }
            
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            
            // The id comparison is ordinal and case sensitive, as string equality is.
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

            // Exact type check; the class is sealed, so this matches only IikoNetCardIdentity
            // itself.
            if (obj.GetType() != typeof(IikoNetCardIdentity))
            {
                return false;
            }

            return Equals((IikoNetCardIdentity)obj);
        }

        public override int GetHashCode()
        {
            // Combines the same two fields Equals compares, so equal identities hash alike.
            return externalId.GetHashCode()*397 ^ externalIdType.GetHashCode();
        }
    }
}
