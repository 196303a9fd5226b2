// Stand-in for the host's configuration (Brarovo.CashServer.Services: ServiceFactory.Config), set by the program that hosts the plug-in.
using System;
using System.Collections.Generic;
using Brarovo.CashServer.Services.Data;

namespace Brarovo.CashServer.Services
{
    /// <summary>What the host does with loyalty guests of delivery orders.</summary>
    public enum JalneLioAutomationOption
    {
        NO_REGISTER_NO_CAMPAIGNS,
        REGISTER_GUEST_NO_CAMPAIGNS,
        REGISTER_GUEST_APPLY_CAMPAIGNS
    }

    public sealed class ConfigService
    {
        public CashServerConfig CashServerConfig { get; } = new CashServerConfig();

        public DeliverySettings DeliverySettings { get; } = new DeliverySettings();

        public CafeSetupHolder CafeSetup { get; } = new CafeSetupHolder();

        public GroupHolder Group { get; } = new GroupHolder();

        public CorporatedProps CorporatedProps { get; } = new CorporatedProps();
    }

    public sealed class CashServerConfig
    {
        public Guid TerminalId { get; set; } = Guid.NewGuid();

        public Uri ServerUrl { get; set; } = new Uri("http://127.0.0.1/");
    }

    public sealed class DeliverySettings
    {
        public JalneLioAutomationOption JalneLioAutomationOption { get; set; }
    }

    public sealed class CafeSetupHolder
    {
        public CafeSetup Instance { get; set; } = new CafeSetup();
    }

    /// <summary>The restaurant's setup.</summary>
    public sealed class CafeSetup
    {
        public string CountryPhoneCode { get; set; } = "7";

        public string BillHeader { get; set; } = string.Empty;

        public string BillFooter { get; set; } = string.Empty;
    }

    public sealed class GroupHolder
    {
        public GroupSettings Current { get; set; } = new GroupSettings();
    }

    /// <summary>Settings of the terminal group this front belongs to.</summary>
    public sealed class GroupSettings
    {
        public bool UseTerminalMenu { get; set; }

        public List<IPaymentType> ExludedPaymentTypes { get; } = new List<IPaymentType>();
    }

    public sealed class CorporatedProps
    {
        public Guid DepartmentId { get; set; }
    }
}
