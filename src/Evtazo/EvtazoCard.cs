using System;
using Brarovo.Framework.Common.CardProcessor;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Evtazo
{
	/// <summary>
	/// Card recognised by the Evtazo parser; it carries the identity used for service requests.
	/// </summary>
	internal sealed class EvtazoCard : ICardInfo
	{
		public const string Type = "jalneLioEvtazo";

		public EvtazoIdentity Identity { get; private set; }

		public EvtazoCard(EvtazoIdentity identity)
		{
			// A card without an identity is rejected at construction.
			if (identity == null) throw new ArgumentNullException("identity");
			Identity = identity;
		}
	}
}
