// FrontHost: what the plug-in keeps in its operations queue, and what the loyalty service stand-in received.
using System;
using System.Linq;
using Brarovo.CashServer.Data;
using Brarovo.CashServer.PaymentSystem.jalneLio.Async;

namespace FrontHost
{
    public sealed partial class Front
    {
        private int callsShown;

        partial void AddServiceCommands()
        {
            commands.Add("queue", args => ShowQueue());
            commands.Add("calls", args => ShowCalls());
        }

        /// <summary>queue: the requests in the plug-in's operations database not yet completed.</summary>
        private static void ShowQueue()
        {
            using (var context = new JalneLioOperationsStorage().GetDataContext(AccessMode.Read))
            {
                var pending = context.LoadAllNotCompletedRequests().ToList();
                Console.WriteLine("[queue] {0} waiting, {1} completed", pending.Count, context.PlatiusRequests.Count(r => r.Completed));
                foreach (var request in pending)
                {
                    Console.WriteLine("  {0} order {1} since {2:HH:mm:ss}", request.OperationType, request.OrderId, request.RequestTime);
                }
            }
        }

        /// <summary>calls: the calls the loyalty service stand-in received since the last 'calls'.</summary>
        private void ShowCalls()
        {
            var calls = Service.State.Calls;
            foreach (var call in calls.Skip(callsShown))
            {
                Console.WriteLine("[service call] " + call);
            }

            callsShown = calls.Count;
        }
    }
}
