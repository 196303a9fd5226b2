/*
 * Checks how the plug-in records POS events for the service calls it wraps and how it uploads
 * them. Twelve stornos each make an Abort call, and the calls the service recorded must show
 * LogEvents batches of one to ten that add up to twelve. After the upload the local store must
 * hold no unsent events. Another test renames the StoredPosEvent table away: a failed event write
 * must not fail the wrapped request, and uploading must go on once the table is back. A third runs
 * under TZ=Asia/Tokyo to check that uploaded times convert to the current UTC moment.
 */
using System;
using System.Linq;
using System.Threading;
using Brarovo.CashServer.Data;
using Brarovo.CashServer.PaymentSystem.jalneLio.Async;
using Brarovo.Front.Api.Data.Orders;
using LinqToDB.Data;
using Xunit;

namespace JalneLio.Tests
{
    public class MonitoringTests
    {
        [Fact]
        public void PosEventsOfWrappedCallsAreStoredSentInBatchesOfTenAndRemoved()
        {
            using (var front = TestFront.Start())
            {
                // The orders below are made only once the startup ping shows the service online.
                ServiceSteps.WaitOnline();

                // Each storno goes to the service's Abort, a call the plug-in logs as a POS event.
                for (var i = 0; i < 12; i++)
                {
                    front.Execute("order Tea=100");
                    front.Notifications.OnOrderStorned(new FrontOrder(front.Order.Id));
                }

                // Events are uploaded on the plug-in's own thread, so this polls (20 s by default)
                // until all twelve have reached the service.
                TestFront.WaitFor(() => front.Service.State.PosEvents.Count == 12);

                // The text after the first '=' of each LogEvents call is that call's event count;
                // for example, twelve events could arrive as 10 and 2.
                var batches = front.Service.State.Calls.Where(c => c.StartsWith("LogEvents")).Select(c => int.Parse(c.Split('=')[1])).ToArray();
                Assert.Equal(12, batches.Sum());
                // A sum of 12 with every batch between 1 and 10 means no event was dropped or sent
                // twice and no call carried more than ten.
                Assert.All(batches, count => Assert.InRange(count, 1, 10));
                using (var context = new JalneLioOperationsStorage().GetDataContext(AccessMode.Read))
                {
                    // Removal from the local store happens after the upload, so this waits again
                    // before asserting the store is empty.
                    TestFront.WaitFor(() => !context.LoadNotSendPosEvents().Any());
                    Assert.Empty(context.LoadNotSendPosEvents());
                }
            }
        }

        [Fact]
        public void WhileEventsCannotBeStoredCallsKeepTheirResultsAndUploadingGoesOnAfterwards()
        {
            using (var front = TestFront.Start())
            using (var context = new JalneLioOperationsStorage().GetDataContext(AccessMode.ReadWrite))
            {
                ServiceSteps.WaitOnline();
                // With the table renamed every event write fails, while the request table is still
                // usable.
                context.Execute("ALTER TABLE StoredPosEvent RENAME TO Unreachable");
                front.Execute("order Tea=100");
                front.Notifications.OnOrderStorned(new FrontOrder(front.Order.Id));
                // The abort succeeded: its request is done, not failed and sent again.
                TestFront.WaitFor(() => !context.LoadAllNotCompletedRequests().Any(), 5);
                // The request table must hold no pending request once the abort is through.
                Assert.Empty(context.LoadAllNotCompletedRequests());
                // The upload loop (every 5 s) finds no event table at least once.
                Thread.Sleep(6000);
                // Restoring the name lets the second storno's event be stored and uploaded.
                context.Execute("ALTER TABLE Unreachable RENAME TO StoredPosEvent");

                front.Execute("order Tea=100");
                front.Notifications.OnOrderStorned(new FrontOrder(front.Order.Id));
                TestFront.WaitFor(() => front.Service.State.PosEvents.Any());
                // Single shows that the first abort's event, which could not be stored, is not
                // uploaded later.
                Assert.Single(front.Service.State.PosEvents);
            }
        }

        [Fact]
        public void EventTimesAreUploadedInUtcOnAMachineOutsideUtc()
        {
            var zone = Environment.GetEnvironmentVariable("TZ");
            // Tokyo is nine hours ahead of UTC, so any mix-up of local and UTC time shows up as a
            // large shift.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            // TimeZoneInfo caches the local zone, so the cache is cleared for the new TZ to take
            // effect.
            TimeZoneInfo.ClearCachedData();
            try
            {
                using (var front = TestFront.Start())
                {
                    ServiceSteps.WaitOnline();
                    front.Execute("order Tea=100");
                    front.Notifications.OnOrderStorned(new FrontOrder(front.Order.Id));
                    TestFront.WaitFor(() => front.Service.State.PosEvents.Any());

                    // After conversion the stamp must fall within the last minute; a stamp nine
                    // hours off would fall outside this range.
                    Assert.InRange(front.Service.State.PosEvents.Single().TimeStamp.ToUniversalTime(), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
                }
            }
            finally
            {
                // Puts back the earlier TZ (a null value removes the variable) and clears the
                // cache again so later tests see the machine's own zone.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
