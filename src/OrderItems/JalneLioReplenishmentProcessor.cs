/*
 * Handles a card replenishment sold as a service order item. Validation rejects any order paid
 * with a JalneLio payment type. The transaction asks the service facade to replenish the card by
 * the item's cost, records the returned operation id and prints a cheque. Cancelling records a
 * cancel-reservation transaction and aborts the whole order on the service.
 */
using System;
using Brarovo.CashServer.PaymentSystem.jalneLio.Cheque;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.CashServer.Services.Data.PriceList;
using Brarovo.CashServer.Services.Extensions;
using Brarovo.Data;
using Brarovo.Front.Localization.Resources;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.OrderItems
{
    internal sealed class JalneLioReplenishmentProcessor : ServiceOrderItemProcessor<JalneLioReplenishmentData, Brarovo.CashServer.PaymentSystem.JalneLio.JalneLioTransaction>
    {
        public override void ValidateOrder(IProduct dish, IBaseOrder order)
        {
            base.ValidateOrder(dish, order);

            // Any payment item of a JalneLio type rejects the order; the message names the dish
            // and the payment type.
            foreach (var paymentItem in order.GetPaymentItems())
            {
                if (paymentItem.Type.IsJalneLio())
                {
                    throw new Brarovo.CashServer.Data.ValidationException(string.Format(JalneLioLocalResources.ErrorOrderContainsJalneLioTypeItem, dish.Name, paymentItem.Type.Name));
                }
            }
        }

        protected override Brarovo.CashServer.PaymentSystem.JalneLio.JalneLioTransaction CreateTransaction(IServiceOrderItem orderItem, JalneLioReplenishmentData data, IOrderPrices orderPrices, Guid? sessionId)
        {
            return new Brarovo.CashServer.PaymentSystem.JalneLio.JalneLioTransaction(DateTime.Now, orderItem.PaymentSystem, CardTransactionType.Reservation, sessionId, orderPrices[orderItem].Cost, data.JalneLioCardIdentity.ExternalId);
        }

        protected override ICheque PerformTransaction(IServiceOrderItem orderItem, Brarovo.CashServer.PaymentSystem.JalneLio.JalneLioTransaction transaction, JalneLioReplenishmentData data, IBaseOrder order, IOrderPrices orderPrices)
        {
            // The item's cost from the order prices, the same value the reservation transaction
            // recorded.
            var sum = orderPrices[orderItem].Cost;
            var result = JalneLioServiceFacade.Instance.Replenish(data.JalneLioCardIdentity.ExternalId, sum, order.Id, data.WalletId);
            // A null result throws, so no operation id is stored and no cheque is printed.
            if (result != null)
            {
                data.OperationId = result.OperationId;
            }
            else
            {
                throw new JalneLioException(JalneLioLocalResources.UnknownServiceFailedError);
            }

            var cheque = new JalneLioReplenishmentCheque(order, data.JalneLioCardIdentity.ExternalId, sum);
            // The same cheque is printed two times before it is returned.
            cheque.Print(order);
            cheque.Print(order);
            return cheque;
        }

        protected override Brarovo.CashServer.PaymentSystem.JalneLio.JalneLioTransaction CreateCancelTransaction(IServiceOrderItem orderItem, JalneLioReplenishmentData data, IOrderPrices orderPrices, Guid? sessionId)
        {
            return new Brarovo.CashServer.PaymentSystem.JalneLio.JalneLioTransaction(DateTime.Now, orderItem.PaymentSystem, CardTransactionType.CancelReservation, sessionId, orderPrices[orderItem].Cost, data.JalneLioCardIdentity.ExternalId);
        }

        protected override void PerformCancelTransaction(Brarovo.CashServer.PaymentSystem.JalneLio.JalneLioTransaction transaction, JalneLioReplenishmentData data, Guid orderId, Brarovo.CashServer.PaymentSystem.JalneLio.JalneLioTransaction cancelTransaction)
        {
            // Abort takes only the order id; the transaction, the wallet and the card are not
            // used.
            JalneLioServiceFacade.Instance.Abort(orderId);
        }
    }
}
