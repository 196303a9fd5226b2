// Stand-in for the host's localization (Brarovo.Framework.Localization, Brarovo.Framework.WcfCommon.Internationalization).
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Brarovo.Framework.Localization
{
    /// <summary>Reads localized strings from a .resources manifest resource of an assembly.</summary>
    public sealed class Localizer
    {
        private readonly ResourceManager resourceManager;

        private Localizer(string fileName, ResourceManager resourceManager)
        {
            FileName = fileName;
            this.resourceManager = resourceManager;
        }

        /// <summary>The culture the front runs in; strings are looked up for it.</summary>
        public static CultureInfo Culture { get; set; } = CultureInfo.CurrentUICulture;

        public string FileName { get; }

        /// <param name="fileName">The .resx file the resources were built from (informational).</param>
        /// <param name="manifestName">The manifest resource name without ".resources".</param>
        /// <param name="assembly">The assembly holding the resource.</param>
        public static Localizer Create(string fileName, string manifestName, Assembly assembly)
        {
            return new Localizer(fileName, new ResourceManager(manifestName, assembly));
        }

        public string GetStringFromResources(string key)
        {
            return resourceManager.GetString(key, Culture);
        }
    }
}

namespace Brarovo.Framework.WcfCommon.Internationalization
{
    /// <summary>Endpoint behaviour carrying the front's culture name to the service; the stand-in only keeps the name.</summary>
    public sealed class InternationalizationBehavior : IEndpointBehavior
    {
        public InternationalizationBehavior(string cultureName)
        {
            CultureName = cultureName;
        }

        public string CultureName { get; }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }
}
