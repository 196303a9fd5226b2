/*
 * Builds and prints jalneLio card receipts: subclasses supply the title and body lines, and this
 * base supplies the shared header and footer. The header holds the cafe bill header, the title,
 * section and table, open time, order number, waiter and, when a card id was given, the masked
 * card number. The footer closes with a line and a signature caption. Print joins header, body and
 * footer into one Doc, in that order, and blocks until printing finishes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Data.Orders;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Print.Tags.Xml;
using Brarovo.Front.Views.Cheques;
using Brarovo.Front.Common.Ui.Core;
using Brarovo.CashServer.Agent.Print;
using Brarovo.Front.Localization.Resources;
using Cafe = Brarovo.Front.Views.Cheques.ChequeBase.Services.Config.CafeSetup;
using Column = Brarovo.Framework.Common.Print.Tags.Xml.Column;
using Users = Brarovo.Front.Views.Cheques.ChequeBase.Services.Users;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Cheque
{
    internal abstract class JalneLioBaseCheque : ChequeBase, ICheque
    {
        /// <summary>
        /// Never null when built through the parameterized constructor, which rejects a null order.
        /// </summary>
        protected readonly IBaseOrder Order;
        /// <summary>
        /// May be null; Print then sends the receipt to the default cash register.
        /// </summary>
        protected readonly ICashRegister CashRegister;

        /// <summary>
        /// Optional; when null, the header leaves out the masked card line.
        /// </summary>
        private readonly string cardExternalId;

        protected abstract string Title { get; }

        protected abstract IEnumerable<object> GetBody();

        protected JalneLioBaseCheque() { }

        protected JalneLioBaseCheque(IBaseOrder order, string cardExternalId, ICashRegister cashRegister)
        {
            if (order == null)
                throw new ArgumentNullException("order");

            Order = order;
            this.cardExternalId = cardExternalId;
            CashRegister = cashRegister;
        }

        /// <summary>
        /// Read from the cafe setup on every access, so each print uses the current bill header and
        /// footer.
        /// </summary>
        protected string ChequeHeader { get { return Cafe.Instance.BillHeader; } }
        protected string ChequeFooter { get { return Cafe.Instance.BillFooter; } }

        public void Print(IBaseOrder order)
        {
            // The Doc takes the sections in header, body, footer order, which is the order they
            // print in.
            var xDoc = new Doc(GetHeader(), GetBody(), GetFooter());

            if (CashRegister == null)
                PrinterHelper.ContinueWithStandardPrintContinuation(PrintManager.PrintReceiptChequeForDefaultCashRegister(xDoc), null).Wait();
            else
                PrinterHelper.ContinueWithStandardPrintContinuation(PrintManager.PrintReceiptCheque(CashRegister, xDoc, false), null).Wait();
        }
        
        /// <summary>
        /// This is an iterator, so Order is read only when the sequence is enumerated. A missing
        /// waiter prints an empty name, because string.Format renders a null argument as empty.
        /// </summary>
        protected IEnumerable<object> GetHeader()
        {
            yield return new Split(ChequeHeader);
            yield return new Center(Title);
            yield return new Pair(string.Format(ChequeLocalResources.BillHeaderSectionPattern, Order.RestaurantSection.Name), string.Format(ChequeLocalResources.BillHeaderTablePattern, Order.Tables.First.Num));
            yield return new Left(string.Format(CultureInfo.CurrentCulture, ChequeLocalResources.BillHeaderOrderOpenPattern, Order.OpenTime));
            yield return new Left(string.Format(ChequeLocalResources.BillHeaderOrderNumberPattern, Order.Number));
            yield return new Left(string.Format(ChequeLocalResources.BillHeaderWaiterPattern, Order.Waiter?.Name));
            if (cardExternalId != null) 
                yield return new Left(string.Format(ChequeLocalResources.CardPattern, JalneLioCommon.GetMaskedCardNumber(cardExternalId)));
        }



        /// <summary>
        /// Virtual so a subclass can replace the footer that ends with the signature line.
        /// </summary>
        protected virtual IEnumerable<object> GetFooter()
        {
            yield return new Np();
            yield return new Center(new Split(ChequeFooter));
            yield return new Np();
            yield return new Np();
            yield return new Np();
            yield return new Line();
            yield return new Center(ChequeLocalResources.Signature);
            yield return new Np();
        }
    }
}
