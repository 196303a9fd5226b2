/*
 * Copies the card number, owner company and card type from the service contract object of the same
 * name into read-only fields.
 */
using System;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Payment
{
    public class ExternalCardInformation
    {
        readonly string cardNumber;
        readonly string cardOwnerCompany;
        readonly string cardType;
        /// <summary>
        /// Leaves all three fields null.
        /// </summary>
        private ExternalCardInformation(){}

        public ExternalCardInformation(global::jalneLio.Service.Contracts.Front.Data.ExternalCardInformation externalCardInformation)
        {
            // Only a null contract object is rejected; its individual fields may be null and are
            // copied as they are.
            if (externalCardInformation == null) throw new ArgumentNullException(nameof(externalCardInformation));

            cardNumber = externalCardInformation.CardNumber;
            cardOwnerCompany = externalCardInformation.CardOwnerCompany;
            cardType = externalCardInformation.CardType;
        }
        public string CardNumber => cardNumber;
        public string CardOwnerCompany => cardOwnerCompany;
        public string CardType => cardType;
    }
}
