using Brarovo.CashServer.Services.Data;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface
{
    /// <summary>
    /// Модель бесплатного товара, получаемого за марккетинговые акции
    /// </summary>
    public interface IJalneLioFreeProductModel
    {
        /// <summary>
        /// Товар
        /// </summary>
        IProduct Product { get; }

        /// <summary>
        /// Добавлен ли товар в заказ.
        /// Если false, то товар не будет добавлен в заказ.
        /// </summary>
        bool Added { get; set; }
    }
}
