// Stand-in for the remote loyalty service: starts and stops its WCF hosts (basicHttpBinding) on loopback addresses.
using System;
using System.ServiceModel;
using jalneLio.Pos.Contracts.Services;
using jalneLio.Service.Contracts.Front;

namespace JalneLio.ServiceStandIn
{
    /// <summary>
    /// Hosts the loyalty service stand-in: <see cref="IJalneLioService"/> at <see cref="ServiceAddress"/>
    /// (and, when given, the same service again at <see cref="PosServiceAddress"/>, as the POS server
    /// relays it) and <see cref="IJalneLioPosConfigurationService"/> at <see cref="ConfigurationServiceAddress"/>.
    /// Stop and Start again (same addresses) simulate the service being down and back; the state is kept.
    /// </summary>
    /// <example>
    /// using (var host = new LoyaltyServiceHost("guests.xml", "http://127.0.0.1:8731/"))
    /// {
    ///     host.Start();   // http://127.0.0.1:8731/JalneLioService, .../PosJalneLioService, .../PosJalneLioConfigurationService
    ///     ...
    ///     Console.WriteLine(host.State.GetBalance("8641502620457310"));
    /// }
    /// </example>
    public sealed class LoyaltyServiceHost : IDisposable
    {
        public const string ServicePath = "JalneLioService";
        public const string PosServicePath = "PosJalneLioService";
        public const string ConfigurationServicePath = "PosJalneLioConfigurationService";

        private readonly object sync = new object();
        private readonly JalneLioServiceStandIn service;
        private readonly PosConfigurationServiceStandIn configurationService;
        private ServiceHost serviceHost;
        private ServiceHost configurationHost;

        /// <summary>
        /// Loads the data file and places the services under the base address (e.g.
        /// "http://127.0.0.1:8731/"): <see cref="ServicePath"/>, <see cref="PosServicePath"/> and
        /// <see cref="ConfigurationServicePath"/>.
        /// </summary>
        public LoyaltyServiceHost(string dataFile, string baseAddress)
            : this(LoyaltyState.Load(dataFile), BaseUri(baseAddress))
        {
        }

        public LoyaltyServiceHost(LoyaltyState state, Uri baseAddress)
            : this(state, new Uri(baseAddress, ServicePath), new Uri(baseAddress, ConfigurationServicePath), new Uri(baseAddress, PosServicePath))
        {
        }

        /// <summary>Explicit addresses; posServiceAddress may be null (the service is then hosted once).</summary>
        public LoyaltyServiceHost(LoyaltyState state, Uri serviceAddress, Uri configurationServiceAddress, Uri posServiceAddress = null)
        {
            State = state ?? throw new ArgumentNullException(nameof(state));
            ServiceAddress = serviceAddress ?? throw new ArgumentNullException(nameof(serviceAddress));
            ConfigurationServiceAddress = configurationServiceAddress ?? throw new ArgumentNullException(nameof(configurationServiceAddress));
            PosServiceAddress = posServiceAddress;
            service = new JalneLioServiceStandIn(state);
            configurationService = new PosConfigurationServiceStandIn(state);
        }

        /// <summary>Guests, wallets, operations, orders, events, diagnostics, POS settings, calls.</summary>
        public LoyaltyState State { get; }

        /// <summary>The loyalty service itself, for what guests do at it directly (e.g. <see cref="JalneLioServiceStandIn.EnterPromoCode"/>).</summary>
        public JalneLioServiceStandIn StandIn => service;

        public Uri ServiceAddress { get; }
        public Uri PosServiceAddress { get; }
        public Uri ConfigurationServiceAddress { get; }

        public bool IsRunning
        {
            get
            {
                lock (sync)
                {
                    return serviceHost != null;
                }
            }
        }

        /// <summary>The binding the hosts use; a client uses basicHttpBinding too.</summary>
        public static BasicHttpBinding CreateBinding()
        {
            return new BasicHttpBinding
            {
                MaxReceivedMessageSize = 8 * 1024 * 1024,
                ReaderQuotas = { MaxArrayLength = 8 * 1024 * 1024, MaxStringContentLength = 8 * 1024 * 1024 },
            };
        }

        public void Start()
        {
            lock (sync)
            {
                if (serviceHost != null)
                {
                    return;
                }

                var newServiceHost = new ServiceHost(service);
                newServiceHost.AddServiceEndpoint(typeof(IJalneLioService), CreateBinding(), ServiceAddress);
                if (PosServiceAddress != null)
                {
                    newServiceHost.AddServiceEndpoint(typeof(IJalneLioService), CreateBinding(), PosServiceAddress);
                }

                var newConfigurationHost = new ServiceHost(configurationService);
                newConfigurationHost.AddServiceEndpoint(typeof(IJalneLioPosConfigurationService), CreateBinding(), ConfigurationServiceAddress);
                try
                {
                    newServiceHost.Open();
                    newConfigurationHost.Open();
                }
                catch
                {
                    Close(newServiceHost);
                    Close(newConfigurationHost);
                    throw;
                }

                serviceHost = newServiceHost;
                configurationHost = newConfigurationHost;
            }
        }

        public void Stop()
        {
            lock (sync)
            {
                Close(serviceHost);
                Close(configurationHost);
                serviceHost = null;
                configurationHost = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private static void Close(ServiceHost host)
        {
            if (host == null)
            {
                return;
            }

            try
            {
                host.Close(TimeSpan.FromSeconds(5));
            }
            catch (Exception)
            {
                host.Abort();
            }
        }

        private static Uri BaseUri(string baseAddress)
        {
            if (string.IsNullOrWhiteSpace(baseAddress))
            {
                throw new ArgumentNullException(nameof(baseAddress));
            }

            return new Uri(baseAddress.EndsWith("/", StringComparison.Ordinal) ? baseAddress : baseAddress + "/");
        }
    }
}
