using System;

using Brarovo.Framework.Data;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Async
{
    /// <summary>
    /// Entity whose data are stored as xml
    /// </summary>
    public interface IStoredAsXml : IEntity, IWithId<Guid>
    {
        /// <summary>
        /// T must match the type the data were serialized from.
        /// </summary>
        T GetTyped<T>();

        /// <summary>
        /// True when serialized text is present.
        /// </summary>
        bool IsMaterialized { get; }

        void ClearData();
    }
}
