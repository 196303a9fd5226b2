// Stand-in for the host's payment actions (Brarovo.CashServer.Services.Data): what a payment system does on card swipes, the change screen and the payment screen.
using System;
using Brarovo.CashServer.Services.Data.LockInfo;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.EntityBuilders.Orders;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.CardProcessor;

namespace Brarovo.CashServer.Services.Data
{
    /// <summary>
    /// Actions a payment system registers with the host. The host calls the virtual methods; the
    /// action asks the host to change the current order through the events, which the host's order
    /// screen (FrontHost or a test) subscribes to.
    /// </summary>
    public abstract class BasePaymentAction
    {
        /// <summary>The action wants a payment of this type, for this card, added to the current order.</summary>
        public event EventHandler<EventArgs<IPaymentType, ICardInfo>> NewPaymentTypeWithCardInfoToAdd;

        /// <summary>The action made a payment item to add to the current order.</summary>
        public event EventHandler<EventArgs<IPaymentItem>> NewPaymentItemAdded;

        /// <summary>The action wants this bonus item added to the current order.</summary>
        public event EventHandler<EventArgs<BaseBonusItem>> BonusItemAdded;

        /// <summary>The action wants this bonus item removed from the current order.</summary>
        public event EventHandler<EventArgs<BaseBonusItem>> BonusItemRemoved;

        /// <summary>The order screen opened the order: card swipes now belong to it.</summary>
        public virtual void SubscribeToCardSlide(IBaseOrderBuilder orderBuilder)
        {
        }

        /// <summary>The order screen closed.</summary>
        public virtual void UnSubscribeToCardSlide()
        {
        }

        /// <summary>Called before the change screen shows; false keeps it from showing.</summary>
        public virtual bool BeforeChangeShow(IBaseOrder order, decimal changeSum)
        {
            return true;
        }

        /// <summary>Called when the host navigates to the payment screen of an order.</summary>
        public virtual void OnNavigatingToPaymentScreen(Guid orderId, ILockedObjectsToken token)
        {
        }

        protected void OnNewPaymentTypeWithCardInfoToAdd(object sender, EventArgs<IPaymentType, ICardInfo> e)
        {
            NewPaymentTypeWithCardInfoToAdd?.Invoke(sender, e);
        }

        protected void OnNewPaymentItemAdded(object sender, EventArgs<IPaymentItem> e)
        {
            NewPaymentItemAdded?.Invoke(sender, e);
        }

        protected void OnBonusItemAdded(object sender, EventArgs<BaseBonusItem> e)
        {
            BonusItemAdded?.Invoke(sender, e);
        }

        protected void OnBonusItemRemoved(object sender, EventArgs<BaseBonusItem> e)
        {
            BonusItemRemoved?.Invoke(sender, e);
        }
    }
}
