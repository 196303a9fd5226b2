using System.Collections.Generic;
using Brarovo.CashServer.Services.Data;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    /// <summary>
    /// Результат выполнения платежа с помощью jalneLio
    /// </summary>
    public interface IJalneLioWizardResult
    {
        /// <summary>
        /// Список бесплатных товаров, полученных по маркетинговой акции.
        /// Null если нет таких акций.
        /// </summary>
        IList<IProduct> FreeProducts { get; }
        /// <summary>
        /// Итоговая сумма скидки.
        /// Может быть равна 0 если нет скидок.
        /// </summary>
        decimal TotalDiscount { get; }
    }
}
