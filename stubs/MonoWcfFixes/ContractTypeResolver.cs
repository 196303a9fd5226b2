// Works around a Mono 6.8 WCF defect for the programs that run the plug-in (FrontHost, tests):
// to find the contract named by a configured client endpoint, Mono's WCF calls Type.GetType(name)
// and then scans the loaded assemblies in load order with GetTypes(), which fails on the first
// assembly that has WPF types (there is no PresentationFramework here: the host's and the
// plug-in's). Answering Type.GetType's TypeResolve event from the loaded assemblies ends the
// lookup before that scan.
using System;
using System.Linq;

namespace MonoWcfFixes
{
    public static class ContractTypeResolver
    {
        private static bool registered;

        public static void Register()
        {
            if (registered)
            {
                return;
            }

            registered = true;
            AppDomain.CurrentDomain.TypeResolve += (sender, args) =>
                AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => !assembly.IsDynamic && assembly.GetType(args.Name, false) != null);
        }
    }
}
