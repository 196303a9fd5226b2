/*
 * Bonus item attached to an order for the loyalty service, holding the card identity and the
 * operation id and sum returned when bonuses are accrued. On close, Process builds an
 * OrderBonusEvent from the operation sum and queues it for update; Cancel marks that same event
 * cancelled and queues it again. Removing the item unbinds the user from the order in the service.
 * The cheque comment is stored as text and exposed as parsed XML.
 */
using System;
using System.Xml.Linq;
using jalneLio.Service.Contracts.Front.Data;
using log4net;
using Brarovo.CashServer.Data;
using Brarovo.CashServer.Data.Entities.Events;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.Framework.Common;
using Brarovo.Framework.Data;
using Brarovo.Front.Localization;
using Resources = Brarovo.Front.Localization.Resources;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
	internal sealed class JalneLioBonus : BaseBonusItem
	{
		private JalneLioCardIdentity jalneLioCardIdentity;
		private OrderBonusEvent bonusEvent;
		private Guid operationId;
		private decimal operationSum;
		private static readonly LogWrapper logWrapper = new LogWrapper(typeof(JalneLioBonus));

		/// <summary>
		/// Leaves JalneLioCardIdentity null. It must be assigned before Process, which dereferences
		/// it.
		/// </summary>
		public JalneLioBonus()
		{
			
		}

		public JalneLioBonus(JalneLioCardIdentity jalneLioCardIdentity)
		{
			if (jalneLioCardIdentity == null)
			{
				throw new ArgumentNullException(nameof(jalneLioCardIdentity));
			}

			this.jalneLioCardIdentity = jalneLioCardIdentity;
		}

		public JalneLioCardIdentity JalneLioCardIdentity
		{
			get => jalneLioCardIdentity;
			set => jalneLioCardIdentity = value;
		}

		private static ILog Log => logWrapper.Log;

		public override string Name => JalneLioCommon.GetBonusName();

		public override string ToString()
		{
			return $"Bonus: {Resources.JalneLioLocalResources.JalneLio}";
		}

		public Guid OperationId
		{
			get => operationId;
			set => operationId = value;
		}

		public OrderBonusEvent BonusEvent => bonusEvent;

		/// <summary>
		/// The parsed element is a cache marked Transient; chequeComment holds the text form it is
		/// rebuilt from.
		/// </summary>
		[Transient]
		private XElement cachedChequeCommentXml;
		private string chequeComment;

		public decimal OperationSum
		{
			get => operationSum;
			set => operationSum = value;
		}

		public XElement ChequeComment
		{
			get
			{
				if (chequeComment == null)
				{
					return null;
				}

				// When the cache is empty but the text is set, it is parsed once and later reads
				// return the same element.
				return cachedChequeCommentXml ?? (cachedChequeCommentXml = XElement.Parse(chequeComment));
			}

			set
			{
				if (value == null)
				{
					cachedChequeCommentXml = null;
					chequeComment = null;
				}
				else
				{
					// The setter keeps text and cache in step, and null clears both so the getter
					// returns null.
					cachedChequeCommentXml = value;
					chequeComment = value.ToString();
				}
			}
		}

		public override void OnRemove(Guid orderId)
		{
			base.OnRemove(orderId);
			Log.InfoFormat("Removing bonus: UnbindUser");
			JalneLioServiceFacade.Instance.Unbind(orderId);
		}

		public override void Process(IBaseOrder order, IOrderCloseParameters closeParameters)
		{
			// OperationSum is whatever was stored before, zero if no accrual result was ever
			// written.
			bonusEvent = new OrderBonusEvent(order.CloseInfo.CloseTime, OperationSum, this.JalneLioCardIdentity.ExternalId,
				JalneLioCommon.GetBonusName());
			ServiceFactory.Instance.CashServer.UpdateTasksQueueManager.AddEntityToUpdateQueue(bonusEvent.ConvertTo(order));
		}

		public override void Cancel(IBaseOrder order)
		{
			// Does nothing if Process never ran on this instance, since only Process sets
			// bonusEvent.
			if (BonusEvent != null)
			{
				BonusEvent.Cancel();
				ServiceFactory.Instance.CashServer.UpdateTasksQueueManager.AddEntityToUpdateQueue(BonusEvent.ConvertTo(order));
			}
		}

		public override bool Validate(decimal sum)
		{
			// Any sum is accepted.
			return true;
		}
	}
}
