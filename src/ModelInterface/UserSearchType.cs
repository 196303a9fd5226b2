namespace Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface
{
    /// <summary>
    /// Варианты поиска гостя.
    /// </summary>
    public enum UserSearchType
    {
        /// <summary>
        /// По карте.
        /// </summary>
        Card,

        /// <summary>
        /// По штрих-коду с сенсорной панели.
        /// </summary>
        BarcodeNumpad,

        /// <summary>
        /// По телефону.
        /// </summary>
        PhoneNumber
    }
}
