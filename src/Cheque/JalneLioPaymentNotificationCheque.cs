/*
 * Builds and prints a payment notification slip for an order paid partly with a jalneLio card. The
 * header shows the cafe bill header, the title, and a table of order details, followed by the
 * cashier and waiter names. The body shows the masked guest identity for some id types, then the
 * order, bonus, mobile and to-pay sums. The footer shows the cafe bill footer. ToXDoc joins the
 * three lazy sections into one Doc, and Print sends that Doc as a bill for the order's restaurant
 * section, blocking until it finishes.
 */
using System.Collections.Generic;
using Brarovo.CashServer.PaymentSystem.jalneLio.Extensions;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Currency;
using Brarovo.Framework.Common.Print.Tags.Xml;
using Brarovo.Front.Localization.Resources;
using Brarovo.Front.Views.Cheques;
using jalneLio.Service.Contracts.Front.Data;
using Cafe = Brarovo.Front.Views.Cheques.ChequeBase.Services.Config.CafeSetup;
using Column = Brarovo.Framework.Common.Print.Tags.Xml.Column;
using Brarovo.CashServer.Agent.Print;
using Users = Brarovo.Front.Views.Cheques.ChequeBase.Services.Users;
using Brarovo.Front.Common.Ui.Core;


namespace Brarovo.CashServer.PaymentSystem.jalneLio.Cheque
{
    internal sealed class JalneLioPaymentNotificationCheque : ChequeBase
    {
        private readonly JalneLioCard card;
        private readonly IBaseOrder order;

        /// <summary>
        /// Only card is checked for null; order is read later by GetHeader and Print.
        /// </summary>
        public JalneLioPaymentNotificationCheque(IBaseOrder order, JalneLioCard card)
        {
            if (card == null)
                throw new System.ArgumentNullException("card");

            this.card = card;
            this.order = order;
        }

        private IEnumerable<object> GetHeader()
        {
            yield return new Split(Cafe.Instance.BillHeader);
            yield return new Center(JalneLioLocalResources.JalneLioPaymentNotificationChequeTitle);
            yield return new Np();

            // Six cells are given against three auto-width columns, listed as order number, table
            // and guest count, then open date, open time and pre-cheque time.
            yield return new Table(
                new Columns(
                    new Column(new AutoWidthAttr()),
                    new Column(new AutoWidthAttr()),
                    new Column(new AutoWidthAttr())
                ),
                new Cells(
                    new TextCell(string.Format(ChequeLocalResources.ChequeNumberFormat, order.Number)),
                    new TextCell(string.Format(ChequeLocalResources.TableNumberFormat, order.Tables.First.Num)),
                    new TextCell(string.Format(JalneLioLocalResources.NotificationChequeGuestsCountFormat, order.Guests.Count)),
                    new TextCell(order.OpenTime.ToShortDateString()),
                    new TextCell(string.Format(ChequeLocalResources.BillHeaderOrderOpenPattern, order.OpenTime.ToShortTimeString())),
                    new TextCell(string.Format(JalneLioLocalResources.NotificationChequeOrderBillTimeFormat, order.PrechequeTime.HasValue ? order.PrechequeTime.Value.ToShortTimeString() : string.Empty))
                )
            );

            // With no active user session the cashier name prints empty; a missing waiter is
            // handled the same way.
            var cashierName = Users.ActiveSession != null ? Users.ActiveSession.User.Name : string.Empty;
            var waiter = order.Waiter != null ? order.Waiter.Name : string.Empty;
            yield return new Left(string.Format(ChequeLocalResources.BillHeaderCashierPattern, cashierName));
            yield return new Left(string.Format(ChequeLocalResources.BillHeaderWaiterPattern, waiter));

            yield return new Np();
            yield return new Line();

        }

        private IEnumerable<object> GetBody()
        {
            yield return new Np();
            // The guest identity line appears only for PhoneNumber and Other id types; other types
            // print no identifier.
            if (card.Identity.ExternalIdType.In(JalneLioExternalIdType.Other, JalneLioExternalIdType.PhoneNumber))
            {
                // PhoneNumber ids use the phone wording and Other ids use the general wording;
                // both print the id masked.
                var identityFormat = card.Identity.ExternalIdType == JalneLioExternalIdType.PhoneNumber
                    ? JalneLioLocalResources.NotificationChequeGuestIdentityPhone
                    : JalneLioLocalResources.NotificationChequeGuestIdentity;
                yield return new Left(string.Format(identityFormat, JalneLioCommon.GetMaskedCardNumber(card.Identity.ExternalId)));
                yield return new Np();
            }
            // The order and bonus sums come straight from the card, while the mobile and to-pay
            // sums are computed by card extension methods.
            yield return new Pair(JalneLioLocalResources.NotificationChequeOrderSum, CurrencyHelper.MoneyToStringForPrint(card.OrderSum));
            yield return new Pair(JalneLioLocalResources.NotificationChequeBonusSum, CurrencyHelper.MoneyToStringForPrint(card.PaymentSum));
            yield return new Pair(JalneLioLocalResources.NotificationChequeMobileSum, CurrencyHelper.MoneyToStringForPrint(card.GetMobileCardPaymentSum()));
            yield return new Pair(JalneLioLocalResources.NotificationChequeSumToPay, CurrencyHelper.MoneyToStringForPrint(card.GetSumToPay()));
        }

        private IEnumerable<object> GetFooter()
        {
            yield return new Np();
            yield return new Center(new Split(Cafe.Instance.BillFooter));
            yield return new Np();
        }

        /// <summary>
        /// Public so callers can get the finished document without printing it.
        /// </summary>
        public Doc ToXDoc()
        {
            return new Doc(GetHeader(), GetBody(), GetFooter());
        }

        public void Print()
        {
            // Routed as a bill for the order's restaurant section rather than to a cash register.
            PrinterHelper.ContinueWithStandardPrintContinuation(PrintManager.PrintBill(order.RestaurantSection, ToXDoc(), false, true), null).Wait();
        }
    }
}
