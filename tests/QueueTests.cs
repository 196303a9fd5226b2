/*
 * Checks the plug-in's stored request queue: unbinds and aborts are written to a local database,
 * sent in order on a background thread and marked done. Several tests reuse one data folder across
 * front starts, to see that queued requests survive a restart and are sent only once, and that a
 * database holding only completed requests is backed up and started empty. LeaveQueuedRequest
 * writes rows straight into that database with a chosen age and type, which lets tests cover
 * retries, a stuck request holding back its own order, and the three-hour warning on the 30-second
 * tick. Each test compares the calls the service recorded, filtered per order.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Brarovo.CashServer.Data;
using Brarovo.CashServer.PaymentSystem.jalneLio;
using Brarovo.CashServer.PaymentSystem.jalneLio.Async;
using Brarovo.CashServer.Services;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Common.Ui.Core;
using FrontHost;
using jalneLio.Service.Contracts.Front.Data;
using LinqToDB.Data;
using Xunit;

namespace JalneLio.Tests
{
    public class QueueTests
    {
        /// <summary>The cashier cancels the bill of a new order: the plug-in queues an unbind for it.</summary>
        private static Guid CancelBillOfNewOrder(Front front)
        {
            front.Execute("order Tea=100");
            front.Notifications.OnOrderBillCancelled(new FrontOrder(front.Order.Id));
            // front.Order is the order just made, so its id is the one the queued unbind carries.
            return front.Order.Id;
        }

        private static string[] CallsFor(Front front, params Guid[] orders)
        {
            // Keeps, in recorded order, each call whose text contains "order=" followed by one of
            // the given ids, so the tests can compare exact sequences.
            return front.Service.State.Calls.Where(c => orders.Any(o => c.Contains("order=" + o))).ToArray();
        }

        [Fact]
        public void RequestsQueuedWhileTheServiceIsDownAreSentInOrderAfterARestartAndOnlyOnce()
        {
            var dataFolder = TestFront.NewDataFolder();
            Guid order;
            using (var front = TestFront.Start(dataFolder: dataFolder))
            {
                // The plug-in counts the 15 s between pings from its start.
                var started = DateTime.Now;
                ServiceSteps.WaitOnline();
                // From here on the status bar shows offline, and the unbind and the storno below
                // are made while the service is down.
                ServiceSteps.TakeServiceDown(front, started);
                order = CancelBillOfNewOrder(front);
                // The cashier's next action comes later: request times are stored to the millisecond.
                Thread.Sleep(50);
                // The storno of the same order queues an Abort behind that order's unbind.
                front.Notifications.OnOrderStorned(new FrontOrder(order));
            }

            using (var front = TestFront.Start(dataFolder: dataFolder))
            {
                ServiceSteps.WaitOnline();
                // A new request wakes the queue; the older order's requests go first.
                var next = CancelBillOfNewOrder(front);
                TestFront.WaitFor(() => CallsFor(front, next).Any());

                // The first order's unbind and abort come in the order they were made, then the
                // new unbind; a request sent twice would add an extra entry.
                Assert.Equal(
                    new[] { "UnbindExternalId order=" + order, "Abort order=" + order, "UnbindExternalId order=" + next },
                    CallsFor(front, order, next));
            }

            using (var front = TestFront.Start(dataFolder: dataFolder))
            {
                ServiceSteps.WaitOnline();
                var next = CancelBillOfNewOrder(front);
                TestFront.WaitFor(() => CallsFor(front, next).Any());

                // A third start on the same folder must not send the first order's requests again,
                // so they were marked completed.
                Assert.Empty(CallsFor(front, order));
            }
        }

        [Fact]
        public void ADatabaseWithOnlyCompletedRequestsIsBackedUpAndStartedEmpty()
        {
            var dataFolder = TestFront.NewDataFolder();
            using (var front = TestFront.Start(dataFolder: dataFolder))
            {
                ServiceSteps.WaitOnline();
                // One unbind is sent, leaving only completed rows in the database when the front
                // stops.
                CancelBillOfNewOrder(front);
            }

            using (TestFront.Start(dataFolder: dataFolder))
            {
                var folder = Path.Combine(JalneLioCommon.GetPluginStorageDirectory(), "jalneLioRequest");
                // On the next start exactly one backup file matching jalneLioRequest.db.*.bak
                // appears in the request folder.
                Assert.Single(Directory.GetFiles(folder, "jalneLioRequest.db.*.bak"));
                using (var context = new JalneLioOperationsStorage().GetDataContext(AccessMode.Read))
                {
                    // The database opened after the backup holds no requests.
                    Assert.Empty(context.PlatiusRequests);
                }
            }
        }

        [Fact]
        public void AFailingSendIsRetried()
        {
            using (var front = TestFront.Start())
            {
                ServiceSteps.WaitOnline();
                // The office clears the organization id: every send fails.
                var department = front.Settings.DepartmentSpecific.Single().Value;
                department.JalneLioId = "";
                front.Execute("settings pos off");
                var order = CancelBillOfNewOrder(front);
                // Nothing for this order has reached the service while its id is empty.
                Assert.Empty(CallsFor(front, order));

                department.JalneLioId = Front.OrganizationId;
                front.Execute("settings pos off");
                // The retry runs on the plug-in's own schedule, so this waits up to 30 s rather
                // than the default 20.
                TestFront.WaitFor(() => CallsFor(front, order).Any(), 30);

                // Exactly one unbind: failed attempts left no recorded call, and the retry did not
                // send the request twice.
                Assert.Equal(new[] { "UnbindExternalId order=" + order }, CallsFor(front, order));
            }
        }

        /// <summary>A request left unsent in the database by an earlier run, queued hoursAgo (an unbind's data under another type fails on every pass).</summary>
        private static Guid LeaveQueuedRequest(string dataFolder, double hoursAgo, JalneLioOperationType type = JalneLioOperationType.UnbindOrder)
        {
            // The home path points at the test folder before any front starts, so this database is
            // the one the next start in that folder reads.
            HomePathHelper.HomePath = dataFolder;
            var orderId = Guid.NewGuid();
            using (var context = new JalneLioOperationsStorage().GetDataContext(AccessMode.ReadWrite))
            {
                context.ScheduleNewRequest(new JalneLioRequest(orderId, type, new JalneLioUnbindOrderRequestInfo { OrderId = orderId.ToString() })
                {
                    // Backdating RequestTime sets the age that the three-hour check and the send
                    // order see; for example, hoursAgo 4 stores a time four hours back.
                    RequestTime = DateTime.Now.AddHours(-hoursAgo)
                });
            }

            return orderId;
        }

        [Fact]
        public void AFailingRequestHoldsBackOnlyTheLaterRequestsOfItsOwnOrder()
        {
            var dataFolder = TestFront.NewDataFolder();
            // An AddBonus request carrying unbind data, one hour old, fails on every pass for its
            // order.
            var stuck = LeaveQueuedRequest(dataFolder, 1, JalneLioOperationType.AddBonus);
            using (var front = TestFront.Start(dataFolder: dataFolder))
            {
                ServiceSteps.WaitOnline();
                // The storno of the stuck order queues an Abort behind its failing request.
                front.Notifications.OnOrderStorned(new FrontOrder(stuck));
                var next = CancelBillOfNewOrder(front);
                TestFront.WaitFor(() => CallsFor(front, next).Any(), 30);

                // The other order's unbind still goes out, exactly once.
                Assert.Equal(new[] { "UnbindExternalId order=" + next }, CallsFor(front, next));
                // Neither the failing request nor the abort behind it reached the service.
                Assert.Empty(CallsFor(front, stuck));
            }
        }

        [Fact]
        public void ARequestThatCannotBeStoredIsStillSent()
        {
            using (var front = TestFront.Start())
            using (var context = new JalneLioOperationsStorage().GetDataContext(AccessMode.ReadWrite))
            {
                ServiceSteps.WaitOnline();
                // With the request table renamed, storing the unbind fails.
                context.Execute("ALTER TABLE JalneLioRequest RENAME TO Unreachable");
                var order = CancelBillOfNewOrder(front);
                TestFront.WaitFor(() => CallsFor(front, order).Any());
                context.Execute("ALTER TABLE Unreachable RENAME TO JalneLioRequest");

                // The unbind is sent anyway, exactly once.
                Assert.Equal(new[] { "UnbindExternalId order=" + order }, CallsFor(front, order));
            }
        }

        [Fact]
        public void StornoOfAPaymentOnAnOrderBoundToAnotherGuestUnbindsTheOrderAtOnce()
        {
            using (var front = TestFront.Start())
            {
                ServiceSteps.WaitOnline();
                front.Execute("order Soup=250 Steak=700");
                // Pays 50 of the order with Anna's card.
                front.Execute("payment 8641502620457310 50");
                front.Execute("pay");
                // The bill is cancelled (the order is unbound) and another guest's card binds it.
                front.Execute("cancelbill");
                front.Execute("swipe 1859038933079021");

                front.Execute("paystorno");
                // Keeps the first word of each call for the order and drops everything before the
                // first CancelPayment, so the earlier bind and payment calls do not count.
                Func<string[]> sinceStorno = () => CallsFor(front, front.Order.Id).Select(c => c.Split(' ')[0]).SkipWhile(c => c != "CancelPayment").ToArray();
                // Waits up to 5 s for a call to follow CancelPayment.
                TestFront.WaitFor(() => sinceStorno().Length > 1, 5);

                // The unbind comes right after the payment cancel.
                Assert.Equal(new[] { "CancelPayment", "UnbindExternalId" }, sinceStorno());
            }
        }

        [Fact]
        public void ThirtySecondTickShowsAnErrorWhenAQueuedRequestIsOlderThanThreeHours()
        {
            var dataFolder = TestFront.NewDataFolder();
            // Four hours old, past the three-hour limit.
            LeaveQueuedRequest(dataFolder, 4);
            using (var front = TestFront.Start(dataFolder: dataFolder))
            {
                ServiceSteps.WaitOnline();

                front.Execute("tick 30s");

                // Only the end of the message is fixed; the text up to "]" is not checked.
                Assert.Contains(
                    ServiceFactory.Instance.Messages.Shown,
                    m => m.EndsWith("] Some data could not be sent to the loyalty service for a long time. Check the connection."));
            }
        }

        [Fact]
        public void ThirtySecondTickShowsNoErrorForAQueuedRequestYoungerThanThreeHours()
        {
            var dataFolder = TestFront.NewDataFolder();
            // Two and a half hours old: under the three-hour limit, so the tick shows nothing.
            LeaveQueuedRequest(dataFolder, 2.5);
            using (var front = TestFront.Start(dataFolder: dataFolder))
            {
                ServiceSteps.WaitOnline();

                front.Execute("tick 30s");

                Assert.Empty(ServiceFactory.Instance.Messages.Shown);
            }
        }
    }
}
