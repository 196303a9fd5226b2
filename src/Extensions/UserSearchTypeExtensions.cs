/*
 * Maps the three UI search types to service search scopes. Any other value throws
 * ArgumentOutOfRangeException.
 */
using System;
using jalneLio.Service.Contracts.Front.Data;
using UserSearchScope = jalneLio.Service.Contracts.Front.Data.UserSearchScope;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Extensions
{
    using Brarovo.CashServer.PaymentSystem.jalneLio.ModelInterface;

    /// <summary>Класс расширений для <see cref="UserSearchType" />.</summary>
    static class UserSearchTypeExtensions
    {
        /// <summary>Преобразовать в объект типа <see cref="UserSearchScope" />.</summary>
        public static UserSearchScope ToUserSearchScope(this UserSearchType userSearchType)
        {
            switch (userSearchType)
            {
                case UserSearchType.Card:
                    return UserSearchScope.CardNumber;
                // The numpad barcode search maps to the BarcodeString scope rather than the
                // separate BarcodeNumpad scope.
                case UserSearchType.BarcodeNumpad:
                    return UserSearchScope.BarcodeString;
                case UserSearchType.PhoneNumber:
                    return UserSearchScope.PhoneNumber;
                default:
                    // Unknown search types fail loudly instead of falling back to a default scope.
                    throw new ArgumentOutOfRangeException($"Unexpected {nameof(userSearchType)}: {userSearchType}");
            }
        }
    }
}
