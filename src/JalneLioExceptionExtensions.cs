/*
 * Turns exceptions raised around jalneLio service calls into an ErrorDescription that carries one
 * text for the user and one for the log. WrapJalneLioException tests the exception's type, from
 * the most specific typed fault down to generic communication failures, and returns on the first
 * match, so the order of its checks decides which branch wins. For a JalneLioServiceFault it calls
 * GetFaultDescription; that method returns null for unmapped reasons, and the user text then falls
 * back to the service's own message.
 */
using System;
using Brarovo.Front.Localization.Resources;
using jalneLio.Pos.Contracts.Exceptions;
using jalneLio.Service.Contracts.Front.Exceptions;
using Brarovo.Framework.Common.Currency;
using System.ServiceModel;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    internal static class JalneLioExceptionExtensions
    {
		/// <summary>
		/// Maps known fault reasons to localized text. A reason without a case yields null rather
		/// than a generic message.
		/// </summary>
		public static string GetFaultDescription(this JalneLioFaultReason faultReason)
		{
			switch(faultReason)
			{
				case JalneLioFaultReason.FaultReasonUserNotFoundByPhone:
				    return JalneLioLocalResources.FaultReasonUserNotFoundByPhone;
				case JalneLioFaultReason.JalneLioCardNotFound:
					return JalneLioLocalResources.JalneLioCardNotFound;
				case JalneLioFaultReason.JalneLioNotActivated:
					return JalneLioLocalResources.FaultReasonJalneLioNotActivated;
				case JalneLioFaultReason.InsufficientFunds:
					return JalneLioLocalResources.InsufficientFunds;
				case JalneLioFaultReason.UnsupportedFrontVersion:
					return JalneLioLocalResources.NotSupporetedFrontVersion;
				case JalneLioFaultReason.BarcodeOperationsProhibited:
					return JalneLioLocalResources.BarcodeOperationsBanned;
				default:
					return null;
			}
		}

        public static ErrorDescription WrapJalneLioException(this Exception e)
        {
			// Checked before the other typed faults and before the plain FaultException test,
			// because every FaultException<T> is also a FaultException and would otherwise land in
			// the generic branch.
			var cardIssueLevelException = e as FaultException<JalneLioServiceCardIssueLevelFault>;
			if(cardIssueLevelException != null)
			{
				// User and log get the same text. It is built from the format resource with the
				// user's balance and the card issue level, both rendered by CurrencyHelper.
				var description = String.Format(
					JalneLioLocalResources.CardIssueLevelFaultMessageFormat,
					CurrencyHelper.MoneyToString(cardIssueLevelException.Detail.UserBalance),
					CurrencyHelper.MoneyToString(cardIssueLevelException.Detail.CardIssueLevel));
				return new ErrorDescription
				{
					ErrorForUser = description,
					ErrorForLog = description
				};
			}

            var serviceException = e as FaultException<JalneLioServiceFault>;
            if (serviceException != null)
            {
                return new ErrorDescription
                {
                    FaultReason =  serviceException.Detail.FaultReason,
					ErrorForUser = serviceException.Detail.FaultReason.GetFaultDescription()
						?? serviceException.Message,
					ErrorForLog = serviceException.Reason.GetMatchingTranslation().Text + "(" + serviceException.Detail.Message + ")"
                };
            }
            var contractException = e as FaultException<JalneLioPosServiceFault>;
            if (contractException != null)
            {
                return new ErrorDescription
                {
                    ErrorForUser = contractException.Reason.GetMatchingTranslation().Text,
                    ErrorForLog = contractException.Detail.Message
                };
            }
            // Reached only by faults that match none of the typed contracts above. It must stay
            // ahead of the CommunicationException test, because FaultException derives from
            // CommunicationException.
            if (e is FaultException)
            {
                string error = JalneLioLocalResources.UnknownServiceFailedError;
                // The comparison is exact and case-sensitive: only a message equal to this literal
                // swaps the user text, while the log still gets the generic error.
                string userError = string.Equals(e.Message, "Promocodes pool is empty.") ? JalneLioLocalResources.PromocodesInternetError : error;

                return new ErrorDescription
                {
                    ErrorForUser = userError,
                    ErrorForLog = error
                };
            }
            if (e is TimeoutException)
            {
                string error = JalneLioLocalResources.ServiceTimeoutError;
                return new ErrorDescription
                {
                    ErrorForUser = error, 
                    ErrorForLog = error
                };
            }
            if (e is CommunicationException)
            {
                // When an inner exception exists, its message is appended on a new line, so the
                // template receives both messages as one argument.
                string error = String.Format(JalneLioLocalResources.ConnectionFailedErrorTemplate,
                                             (e.Message + (e.InnerException != null
                                                               ? Environment.NewLine + e.InnerException.Message
                                                               : String.Empty)));
                return new ErrorDescription
                {
                    ErrorForLog = error,
                    ErrorForUser = error
                };
            }
			var configurationException = e as JalneLioConfigurationException;
			if(configurationException != null)
			{
                return new ErrorDescription
                {
					ErrorForUser = configurationException.Message,
					ErrorForLog = configurationException.Message,
                };

			}
            // Any other exception type ends here with no user text. A null e also ends here, since
            // every cast and type test above fails on null.
            return new ErrorDescription
            {
                ErrorForUser = null,
                ErrorForLog = JalneLioLocalResources.UnknownExceptionError
            };
        }
    }
}
