/*
 * Holds three things: the identifier sent to the service, a separate number shown to the user, and
 * how the identifier was obtained. Both strings are required. The request card number joins the
 * card type constant, a short type name and the identifier with semicolons.
 */
using System;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Evtazo
{
	internal sealed class EvtazoIdentity
	{
		public string UserId { get; private set; }

		public string PrintableUserId { get; private set; }

		public EvtazoIdentityType IdentityType { get; private set; }

		public EvtazoIdentity(string userId, string printableUserId, EvtazoIdentityType identityType)
		{
			if (userId == null) throw new ArgumentNullException("userId");
			if (printableUserId == null) throw new ArgumentNullException("printableUserId");
			UserId = userId;
			PrintableUserId = printableUserId;
			IdentityType = identityType;
		}

		private static string GetIdentityTypeName(EvtazoIdentityType identityType)
		{
			switch (identityType)
			{
				case EvtazoIdentityType.Barcode:
					return "barCode";
				case EvtazoIdentityType.Pan:
					return "pan";
				case EvtazoIdentityType.PanHash:
					return "hash";
				default:
					// An undefined enum value throws, so no request string can be built for it.
					throw new ArgumentOutOfRangeException("identityType");
			}
		}	

		/// <summary>
		/// For a hashed payment card this gives "jalneLioEvtazo;hash;" followed by the 31-character
		/// hash.
		/// </summary>
		public string GetCardNumberForJalneLioRequest()
		{
			return string.Format("{0};{1};{2}", EvtazoCard.Type, GetIdentityTypeName(IdentityType), UserId);
		}
	}
}
