using System;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface
{
    /// <summary>
    /// Модель экрана с информацией о пользователе
    /// Отображает данные, полученные из метода Execute<UserInfo>
    /// </summary>
    /// <seealso cref="IJalneLioCaller"/>
    public interface IJalneLioUserInfoModel
    {
        string DialogTitle { get; }

        /// <summary>
        /// The values come from the user info request described above; they can be empty when
        /// ErrorMessage is set.
        /// </summary>
        string FullName { get; }
        decimal Balance { get; }
        DateTime? Birthday { get; }
        string Description { get; }

        string CancelButtonText { get; }
        /// <summary>
        /// Hidden when the screen shows only an error and the guest can only cancel.
        /// </summary>
        bool OkButtonVisible { get; }

        string ErrorMessage { get; }
    }
}
