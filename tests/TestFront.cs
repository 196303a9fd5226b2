using System;
using System.IO;
using System.Threading;
using FrontHost;

namespace JalneLio.Tests
{
    /// <summary>Starts FrontHost's host part with the service stand-in on this machine, in a fresh data folder.</summary>
    internal static class TestFront
    {
        public static Front Start(string guestsFile = "guests.xml", string dataFolder = null)
        {
            dataFolder = dataFolder ?? NewDataFolder();
            var front = new Front(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, guestsFile), new Uri("http://127.0.0.1:" + (Environment.GetEnvironmentVariable("JALNELIO_TEST_PORT") ?? "8751") + "/"), dataFolder);
            front.Start();
            return front;
        }

        public static string NewDataFolder()
        {
            return Path.Combine(Path.GetTempPath(), "JalneLioTests", Guid.NewGuid().ToString("N"));
        }

        /// <summary>Runs the command and returns what the front printed.</summary>
        public static string Run(Front front, string command)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                front.Execute(command);
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }

        /// <summary>Waits for what the plug-in does on its own threads.</summary>
        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < until)
            {
                Thread.Sleep(100);
            }
        }
    }
}
