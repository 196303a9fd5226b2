using System.Linq;
using Brarovo.CashServer.Data;
using Brarovo.CashServer.PaymentSystem.jalneLio.Async;
using Brarovo.Front.Api.Data.Orders;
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
                ServiceSteps.WaitOnline();

                // Each storno goes to the service's Abort, a call the plug-in logs as a POS event.
                for (var i = 0; i < 12; i++)
                {
                    front.Execute("order Tea=100");
                    front.Notifications.OnOrderStorned(new FrontOrder(front.Order.Id));
                }

                TestFront.WaitFor(() => front.Service.State.PosEvents.Count == 12);

                var batches = front.Service.State.Calls.Where(c => c.StartsWith("LogEvents")).Select(c => int.Parse(c.Split('=')[1])).ToArray();
                Assert.Equal(12, batches.Sum());
                Assert.All(batches, count => Assert.InRange(count, 1, 10));
                using (var context = new JalneLioOperationsStorage().GetDataContext(AccessMode.Read))
                {
                    TestFront.WaitFor(() => !context.LoadNotSendPosEvents().Any());
                    Assert.Empty(context.LoadNotSendPosEvents());
                }
            }
        }
    }
}
