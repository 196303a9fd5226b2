// The host's part for the example and the tests: creates the host stand-in's services and the
// host data the plug-in reads, starts and stops the plug-in, and runs the cashier's commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.CashServer.Data;
using Brarovo.CashServer.PaymentSystem.jalneLio;
using Brarovo.CashServer.Plugins;
using Brarovo.CashServer.Services;
using Brarovo.CashServer.Services.Data;
using Brarovo.CashServer.Services.Session.Login;
using Brarovo.Data;
using Brarovo.Front.Api;
using Brarovo.Front.Common.Ui.Core;
using JalneLio.ServiceStandIn;

namespace FrontHost
{
    public sealed partial class Front : IDisposable
    {
        public const string OrganizationId = "org-1";

        private readonly Dictionary<string, Action<string[]>> commands;
        private JalneLioPluginContext plugin;

        public Front(string guestsFile, Uri serviceBaseAddress, string dataFolder)
        {
            Service = new LoyaltyServiceHost(guestsFile, serviceBaseAddress.ToString());
            HomePathHelper.HomePath = dataFolder;
            commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase)
            {
                { "help", args => Console.WriteLine("commands: " + string.Join(", ", commands.Keys.OrderBy(k => k))) },
                { "tick", Tick },
                { "service", args => SetServiceRunning(args[0] == "start") },
                { "paymenttype", args => SetPaymentTypeConfigured(args[0] == "on") },
                { "settings", ChangeSettings },
            };
            AddOrderCommands();
            AddServiceCommands();
            AddCardCommands();
            AddPaymentCommands();
            AddCloseCommands();
            AddTopUpCommands();
        }

        // Each part of the cashier's commands lives in its own file (Front.*.cs).
        partial void AddServiceCommands();

        partial void AddCardCommands();

        partial void CloseOrderScreen();

        partial void AddPaymentCommands();

        partial void AddCloseCommands();

        partial void AddTopUpCommands();

        public LoyaltyServiceHost Service { get; }

        public NotificationService Notifications { get; } = new NotificationService();

        public OperationService Operations { get; } = new OperationService();

        public NonCashPaymentType PaymentType { get; private set; }

        public Brarovo.Data.JalneLioSettings Settings { get; private set; }

        public Guid DepartmentId { get; } = Guid.NewGuid();

        /// <summary>Starts the service stand-in, puts the host data in place and starts the plug-in as the host does.</summary>
        public void Start()
        {
            MonoWcfFixes.ContractTypeResolver.Register();
            Service.Start();
            var services = ServiceFactory.Instance = new ServiceFactory();
            services.Config.CorporatedProps.DepartmentId = DepartmentId;
            services.Config.CashServerConfig.ServerUrl = Service.ServiceAddress;
            services.Users.ActiveSession = new LoginSession(new User(Guid.NewGuid(), "Cashier"));
            services.License.CrmOrganizationId = OrganizationId;

            var replenishProduct = new Product(Guid.NewGuid(), "900", "Wallet top-up", new NamedEntity(Guid.NewGuid(), "Bar"));
            var paymentSystem = new PaymentSystem(Guid.NewGuid(), PaymentSystemNames.JalneLio, replenishProduct, new IProduct[0]);
            PaymentType = new NonCashPaymentType(Guid.NewGuid(), "Solvonor", paymentSystem);
            services.ServerEntities.AddOrUpdate(paymentSystem.Id, paymentSystem);
            services.ServerEntities.AddOrUpdate(PaymentType.Id, PaymentType);
            services.ServerEntities.AddOrUpdate(Cash.Id, Cash);

            Settings = new Brarovo.Data.JalneLioSettings
            {
                JalneLioServiceAddress = Service.ServiceAddress.ToString(),
                RelatedType = new EntityRef(PaymentType.Id)
            };
            Settings.ApplicablePaymentTypes.Add(new EntityRef(Cash.Id));
            Settings.DepartmentSpecific[new EntityRef(DepartmentId)] = new JalneLioDepartmentSettings { JalneLioId = OrganizationId, Password = "secret" };

            plugin = new JalneLioPluginContext();
            plugin.InitContext(new PluginEnvironment { HasCashServer = true, HasMainController = true });
            PutSettings();
            plugin.AfterServerStarted();
            plugin.AfterModelsCreated(new FrontServiceProvider(Notifications, Operations));
        }

        /// <summary>Runs one cashier command; false for quit.</summary>
        public bool Execute(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words[0].Equals("quit", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            Action<string[]> command;
            if (!commands.TryGetValue(words[0], out command))
            {
                Console.WriteLine("unknown command; type 'help'");
                return true;
            }

            command(words.Skip(1).ToArray());
            return true;
        }

        public void Dispose()
        {
            CloseOrderScreen();
            plugin?.Dispose();
            plugin = null;
            Service.Dispose();
        }

        /// <summary>The server sends the settings entity; the host converts it to the plug-in's type.</summary>
        private void PutSettings()
        {
            ServiceFactory.Instance.ServerEntities.AddOrUpdate(Settings.Id, ObjectConverter.ConvertFromServerData(Settings));
        }

        private void Tick(string[] args)
        {
            var ticker = Ticker.Instance;
            switch (args[0])
            {
                case "5s":
                    ticker.OnFiveSecondsElapsed();
                    break;
                case "30s":
                    ticker.OnThirtySecondsElapsed();
                    break;
                case "minute":
                    ticker.OnMinuteElapsed();
                    break;
                case "hour":
                    ticker.OnHourElapsed();
                    break;
                default:
                    Console.WriteLine("tick 5s|30s|minute|hour");
                    break;
            }
        }

        private void SetServiceRunning(bool running)
        {
            if (running)
            {
                Service.Start();
            }
            else
            {
                Service.Stop();
            }

            Console.WriteLine("[service] " + (running ? "started" : "stopped"));
        }

        /// <summary>The office removes or restores the payment type of this payment system.</summary>
        private void SetPaymentTypeConfigured(bool configured)
        {
            if (configured)
            {
                ServiceFactory.Instance.ServerEntities.AddOrUpdate(PaymentType.Id, PaymentType);
            }
            else
            {
                ServiceFactory.Instance.ServerEntities.Remove(PaymentType.Id);
            }

            Notifications.OnPaymentTypeChanged();
        }

        /// <summary>settings pos on|off: the office changes the settings entity (POS server use).</summary>
        private void ChangeSettings(string[] args)
        {
            Settings.DepartmentSpecific.Single().Value.ShouldUsePos = args.Length > 1 && args[1] == "on";
            PutSettings();
        }
    }
}
