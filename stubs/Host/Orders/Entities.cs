// Stand-in for the host's stored entities and events (Brarovo.CashServer.Data.Entities.*, Brarovo.CashServer.Data.Tasks.Updates, Brarovo.Data).
using System;
using Brarovo.CashServer.Services.Data.Orders;

namespace Brarovo.CashServer.Data.Entities.Events
{
    /// <summary>A bonus given (or cancelled) on a closed order, sent to the office through the update queue.</summary>
    public sealed class OrderBonusEvent
    {
        public OrderBonusEvent(DateTime time, decimal sum, string cardNumber, string bonusName)
        {
            Id = Guid.NewGuid();
            Time = time;
            Sum = sum;
            CardNumber = cardNumber;
            BonusName = bonusName;
        }

        public Guid Id { get; }

        public DateTime Time { get; }

        public decimal Sum { get; }

        public string CardNumber { get; }

        public string BonusName { get; }

        public bool IsCancelled { get; private set; }

        public void Cancel()
        {
            IsCancelled = true;
        }

        /// <summary>The entity stored for the order in the update queue.</summary>
        public OrderBonusEventEntity ConvertTo(IBaseOrder order)
        {
            return new OrderBonusEventEntity(Id, order.Id, Time, Sum, CardNumber, BonusName, IsCancelled);
        }
    }

    /// <summary>The stored form of an <see cref="OrderBonusEvent"/>.</summary>
    public sealed class OrderBonusEventEntity
    {
        public OrderBonusEventEntity(Guid eventId, Guid orderId, DateTime time, decimal sum, string cardNumber, string bonusName, bool isCancelled)
        {
            EventId = eventId;
            OrderId = orderId;
            Time = time;
            Sum = sum;
            CardNumber = cardNumber;
            BonusName = bonusName;
            IsCancelled = isCancelled;
        }

        public Guid EventId { get; }

        public Guid OrderId { get; }

        public DateTime Time { get; }

        public decimal Sum { get; }

        public string CardNumber { get; }

        public string BonusName { get; }

        public bool IsCancelled { get; }

        public override string ToString()
        {
            return $"{(IsCancelled ? "cancelled " : string.Empty)}bonus event {BonusName} {Sum} card {CardNumber} order {OrderId}";
        }
    }
}

namespace Brarovo.Data
{
    /// <summary>The office (RMS) form of an order.</summary>
    public sealed class Order
    {
    }

    /// <summary>A reference to an office entity by id, as office data carries it.</summary>
    public sealed class EntityRef
    {
        public EntityRef(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
    }
}
