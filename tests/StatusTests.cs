/*
 * Checks the plug-in's status bar item and timers. The startup ping shows online, and the 5 s tick
 * pings only once 15 s have passed since start, then shows offline for a stopped service. The
 * minute timer stops fetching front settings while the payment type is off and resumes when it is
 * on, with no second subscription. ServiceSteps holds the shared waits: for the online item, until
 * a given time, and for taking the service down past the ping interval.
 */
using System;
using System.Linq;
using System.Threading;
using Brarovo.CashServer.Services;
using FrontHost;
using Xunit;

namespace JalneLio.Tests
{
    public class StatusTests
    {
        [Fact]
        public void StartupPingShowsOnlineInTheStatusBar()
        {
            using (TestFront.Start())
            {
                TestFront.WaitFor(() => ServiceFactory.Instance.StatusBar.Items.Any());
                // Single also shows that only one status item was added.
                var item = ServiceFactory.Instance.StatusBar.Items.Single();
                Assert.Equal("Solvonor: online", item.Text);
                Assert.False(item.HasProblem);
            }
        }

        [Fact]
        public void FiveSecondTickPingsOnlyAfter15SecondsAndShowsOfflineWhenTheServiceIsDown()
        {
            using (var front = TestFront.Start())
            {
                // The plug-in counts the 15 s between pings from its start.
                var started = DateTime.Now;
                ServiceSteps.WaitOnline();
                var pings = front.Service.State.PingCount;

                front.Execute("tick 5s");
                // A tick well inside the first 15 s sends no ping.
                Assert.Equal(pings, front.Service.State.PingCount);

                front.Execute("service stop");
                // Once 15.5 s have passed, the next 5 s tick pings the stopped service.
                ServiceSteps.SleepUntil(started.AddSeconds(15.5));
                front.Execute("tick 5s");

                var item = ServiceFactory.Instance.StatusBar.Items.Single();
                Assert.Equal("Solvonor: offline", item.Text);
                Assert.True(item.HasProblem);
            }
        }

        [Fact]
        public void TimersStopWhenThePaymentTypeIsUnconfiguredAndRestartWhenItIsBack()
        {
            using (var front = TestFront.Start())
            {
                ServiceSteps.WaitOnline();

                front.Execute("paymenttype off");
                front.Execute("tick minute");
                // No fetch while the payment type is off.
                Assert.DoesNotContain(front.Service.State.Calls, c => c.StartsWith("GetFrontSettings"));

                front.Execute("paymenttype on");
                front.Execute("tick minute");
                // After it is back on, one minute tick makes exactly one fetch.
                Assert.Single(front.Service.State.Calls, c => c.StartsWith("GetFrontSettings"));
            }
        }

        [Fact]
        public void PaymentTypeChangedWithoutAChangeDoesNotSubscribeTimersTwice()
        {
            using (var front = TestFront.Start())
            {
                ServiceSteps.WaitOnline();

                // Turning it on while it is already on must not subscribe the timers again; if it
                // did, the minute tick would fetch twice.
                front.Execute("paymenttype on");
                front.Execute("tick minute");

                Assert.Single(front.Service.State.Calls, c => c.StartsWith("GetFrontSettings"));
            }
        }
    }

    /// <summary>Steps the service tests share: waiting for the plug-in's own threads and the ping timer.</summary>
    internal static class ServiceSteps
    {
        public static void WaitOnline()
        {
            // Polls for up to the default 20 s until the online item appears.
            TestFront.WaitFor(() => ServiceFactory.Instance.StatusBar.Items.Any(i => i.Text == "Solvonor: online"));
            Assert.Contains(ServiceFactory.Instance.StatusBar.Items, i => i.Text == "Solvonor: online");
        }

        public static void SleepUntil(DateTime time)
        {
            var wait = time - DateTime.Now;
            // A time already past gives a negative span, and it is skipped because Thread.Sleep
            // throws on negative spans other than minus one millisecond.
            if (wait > TimeSpan.Zero)
            {
                Thread.Sleep(wait);
            }
        }

        /// <summary>
        /// The service stops answering and the next ping (the plug-in pings at most every 15 s)
        /// finds it down.
        /// </summary>
        public static void TakeServiceDown(Front front, DateTime started)
        {
            front.Execute("service stop");
            // Sleeps until 15.5 s after start, so the ping interval counted from start has passed.
            SleepUntil(started.AddSeconds(15.5));
            front.Execute("tick 5s");
            // The tick's ping must have found the service down.
            Assert.Equal("Solvonor: offline", ServiceFactory.Instance.StatusBar.Items.Single().Text);
        }
    }
}
