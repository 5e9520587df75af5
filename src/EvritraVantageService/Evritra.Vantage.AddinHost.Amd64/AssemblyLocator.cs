/*
 * Records every assembly loaded into the domain after Init, keyed by full name. It answers resolve
 * requests only with an exact full-name match from that record, otherwise null. Program calls Init
 * from its static constructor.
 */
namespace Evritra.Vantage.AddinHost
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    public static class AssemblyLocator
    {
        private static Dictionary<string, Assembly> _loadedAssemblies;

        public static void Init()
        {
            _loadedAssemblies = new Dictionary<string, Assembly>();
            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // A miss returns null, so only a name identical to one already loaded is satisfied
            // here.
            _loadedAssemblies.TryGetValue(args.Name, out var assembly);
            return assembly;
        }

        private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args)
        {
            var loadedAssembly = args.LoadedAssembly;
            _loadedAssemblies[loadedAssembly.FullName] = loadedAssembly;
        }
    }
}
