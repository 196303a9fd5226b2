using System;
using System.IO;
using System.Reflection;
using System.Threading;
using FrontHost;

namespace JalneLio.Tests
{
    /// <summary>Starts FrontHost's host part with the service stand-in on this machine, in a fresh data folder.</summary>
    internal static class TestFront
    {
        // Mono's WCF finds a configured contract by scanning the loaded assemblies in load order and
        // fails on the first one with WPF types, so the contract assembly is loaded first.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void LoadContractsFirst()
        {
            Assembly.Load("jalneLio.Service.Contracts");
        }

        public static Front Start(string guestsFile = "guests.xml")
        {
            var dataFolder = Path.Combine(Path.GetTempPath(), "JalneLioTests", Guid.NewGuid().ToString("N"));
            var front = new Front(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, guestsFile), new Uri("http://127.0.0.1:" + (Environment.GetEnvironmentVariable("JALNELIO_TEST_PORT") ?? "8751") + "/"), dataFolder);
            front.Start();
            return front;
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

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
