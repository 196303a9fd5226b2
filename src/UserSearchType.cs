/*
 * Lists three ways to search for a user, numbered implicitly from zero.
 */
namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    public enum UserSearchType
    {
        Card,
        BarcodeNumpad,
        PhoneNumber
    }
}
