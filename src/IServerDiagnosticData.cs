/*
 * Exposes ping errors, paid orders, missed promo-code prechecks and bonus sums as
 * SerializableDictionary values keyed by DateTime.
 */
using Brarovo.Framework.Data;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    public interface IServerDiagnosticData
    {
        SerializableDictionary<System.DateTime, int> PingErrors { get; }
        SerializableDictionary<System.DateTime, int> PaidOrdersCount { get; }
        SerializableDictionary<System.DateTime, int> PromoCodeNotRecivedPrechequeCount { get; }
        SerializableDictionary<System.DateTime, decimal> SumForBonus { get; }
    }
}
