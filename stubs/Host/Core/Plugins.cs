// Stand-in for the host's plug-in entry points (Brarovo.CashServer.Plugins).
using System;

namespace Brarovo.CashServer.Plugins
{
    /// <summary>What the host calls on a plug-in, in this order.</summary>
    public interface ICashServerPluginContext : IDisposable
    {
        void InitContext(PluginEnvironment pluginEnvironment);

        void AfterServerStarted();

        void AfterModelsCreated(IServiceProvider serviceProvider);
    }

    /// <summary>Which parts of the host run in this process.</summary>
    public sealed class PluginEnvironment
    {
        public bool HasCashServer { get; set; }

        public bool HasMainController { get; set; }
    }

    public static class PluginEnvironmentHelper
    {
        public static bool IsCashServerExists(PluginEnvironment environment)
        {
            return environment != null && environment.HasCashServer;
        }

        public static bool IsMainControllerExists(PluginEnvironment environment)
        {
            return environment != null && environment.HasMainController;
        }
    }
}
