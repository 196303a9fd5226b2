// Stand-in for the host's own support of this payment system: its card transaction, payment item
// marker, discount item and type, and the office settings entity (Brarovo.Data.JalneLioSettings).
using System;
using System.Collections.Generic;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Discounts;
using Brarovo.Framework.Data;

namespace Brarovo.CashServer.PaymentSystem.JalneLio
{
    /// <summary>A card transaction of this payment system.</summary>
    public sealed class JalneLioTransaction : CardTransaction
    {
        public JalneLioTransaction(DateTime time, IPaymentSystem paymentSystem, CardTransactionType type, Guid? sessionId, decimal sum, string cardNumber)
            : base(time, paymentSystem, type, sessionId, sum, cardNumber)
        {
        }
    }

    /// <summary>The payment items of this payment system, as the host starts them.</summary>
    public interface IJalneLioPaymentItem
    {
        /// <summary>Called by the host when it adds the item to an order (along the given path, with a swiped card or none); false: the item is not added.</summary>
        bool Initialize(Brarovo.CashServer.Services.EntityBuilders.Orders.IBaseOrderBuilder orderBuilder, PaymentCreationPath paymentCreationPath, bool force, bool interactive, Brarovo.Framework.Common.CardProcessor.ICardInfo card = null);
    }
}

namespace Brarovo.CashServer.Data.Entities.CashServerEntities.Discounts
{
    /// <summary>The discount type of the loyalty system's percent discounts.</summary>
    public interface IJalneLioDiscountType : IDiscountType
    {
    }

    public sealed class JalneLioDiscountType : IJalneLioDiscountType
    {
        public JalneLioDiscountType(string name)
        {
            Name = name;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public string Name { get; }

        public string PrintableName => Name;
    }

    /// <summary>A percent discount given by the loyalty system's card.</summary>
    public sealed class JalneLioDiscountItem : PercentDiscountItem
    {
        public JalneLioDiscountItem(string name, decimal percent, DiscountSource source)
            : base(new JalneLioDiscountType(name), percent, source)
        {
        }
    }
}

namespace Brarovo.Data
{
    /// <summary>The loyalty system's connection settings of one department.</summary>
    public interface IJalneLioLocalSettings
    {
        string JalneLioId { get; }

        string Password { get; }

        bool ShouldUsePos { get; }

        string JalneLioPosServerAddress { get; }
    }

    public sealed class JalneLioDepartmentSettings : IJalneLioLocalSettings
    {
        public string JalneLioId { get; set; }

        public string Password { get; set; }

        public bool ShouldUsePos { get; set; }

        public string JalneLioPosServerAddress { get; set; }
    }

    /// <summary>The office's settings entity of the loyalty system, as the server sends it.</summary>
    public sealed class JalneLioSettings : IWithId<Guid>
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public string JalneLioServiceAddress { get; set; }

        public bool CombineWithOtherBonuses { get; set; }

        public Dictionary<EntityRef, JalneLioDepartmentSettings> DepartmentSpecific { get; } = new Dictionary<EntityRef, JalneLioDepartmentSettings>();

        public List<EntityRef> ApplicablePaymentTypes { get; } = new List<EntityRef>();

        public EntityRef RelatedType { get; set; }
    }
}
