namespace Brarovo.CashServer.PaymentSystem.jalneLio.Discounts
{
    /// <summary>
    /// Как считается скидка: как процент от суммы заказа или абсолютное значение
    /// </summary>
    public enum DiscountKind
    {
        /// <summary>
        /// For Percent the value is a share of the order sum, for example 10 on a 500 order gives
        /// 50. For Absolute the value is the sum itself.
        /// </summary>
        Percent,
        Absolute
    }
}
