/*
 * Fixes explicit, non-consecutive numbers for three identity kinds.
 */
namespace Brarovo.CashServer.PaymentSystem.jalneLio.Evtazo
{
    enum EvtazoIdentityType
    {
        Barcode = 0,
        PanHash = 5,
        Pan = 6
    }
}
