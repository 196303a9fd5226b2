/*
 * Static handlers pass order lifecycle events to the JalneLio service facade, and each does
 * nothing unless JalneLio is configured. A cancelled bill unbinds the order on the service. A
 * split across cash registers is registered only when a server is available. A storno aborts the
 * order on the service and prints any cheque footer it returns on the default cash register.
 */
using System;
using System.Xml.Linq;
using log4net;
using Brarovo.CashServer.Agent.Print;
using Brarovo.Framework.Common;
using Brarovo.Framework.Common.Print.Tags.Xml;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.CashServer.PaymentSystem.jalneLio
{
    internal static class JalneLioOrderChangedSubscriber
    {
        private static readonly ILog Log = LogFactory.Instance.GetLogger(typeof(JalneLioOrderChangedSubscriber));

        internal static void OnOrderBillCancelled(IOrder order)
        {
            if (!JalneLioCommon.IsJalneLioConfigured())
                return;
            Log.DebugFormat("On order bill cancelled, orderId [{0}]", order.Id);
            JalneLioServiceFacade.Instance.Unbind(order.Id);
        }

        internal static void OnOrderDividedByCashRegisters(Guid sourceOrderId, Guid[] generatedOrdersIds)
        {            
            if (!JalneLioCommon.IsJalneLioConfigured() || !JalneLioServiceFacade.Instance.IsPosServerOrMainServerIfNotCachedAvailable())
                return;
            JalneLioServiceFacade.Instance.RegisterOrderDividedByCashRegisters(sourceOrderId, generatedOrdersIds);
        }

        internal static void OnOrderStorned(IOrder order)
        {
            if (!JalneLioCommon.IsJalneLioConfigured())
                return;
            try
            {
                var fiscalData = JalneLioServiceFacade.Instance.Abort(order.Id);
                // Nothing is printed when the abort returns no fiscal data or the footer XML is
                // null or empty.
                if (fiscalData != null && !fiscalData.ChequeFooterXml.IsNullOrEmpty())
                {
                    PrintManager.PrintReceiptChequeForDefaultCashRegister((XElement)new Doc(JalneLioChequeSubscriber.GetPreparedChequeFooter(fiscalData.ChequeFooterXml)));
                }
            }
            catch (Exception e)
            {
                // Failures from the abort or from printing are logged with the order id and are
                // not rethrown.
                Log.ErrorFormat("Error on registrating order {0} storno: {1} ", order.Id, e);
            }
        }
    }
}
