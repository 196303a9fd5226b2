/*
 * Assigns fixed numbers 0 to 6 to the point-of-sale event kinds.
 */
namespace Brarovo.CashServer.PaymentSystem.jalneLio.Monitoring
{
    public enum PosEventType
    {
        Refund = 0,
        Pay = 1,
        Reset = 2,
        Checkin = 3,
        Update = 4,
        Precheque = 5,
        Close = 6,
    }
}
