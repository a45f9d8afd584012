// Stand-in for AllClasses of Unity's registration-by-convention package, which the registry does
// not serve: only the member this project calls, written from its caller (SupplierCoreBase).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Unity
{
    /// <summary>
    /// The classes of the assemblies in the application's base folder.
    /// </summary>
    public static class AllClasses
    {
        private static readonly string[] SkippedPrefixes = { "System", "Microsoft", "mscorlib", "netstandard", "Mono.", "Unity", "Newtonsoft", "log4net", "xunit", "testhost" };

        /// <summary>
        /// Concrete classes of every .dll and .exe in the base folder, in a stable order (by file,
        /// then by full type name). System, Unity and other library assemblies are left out, and so
        /// is any assembly whose types cannot load (for instance one built on WPF under Mono).
        /// </summary>
        public static IEnumerable<Type> FromAssembliesInBasePath()
        {
            var basePath = AppDomain.CurrentDomain.BaseDirectory;
            var files = Directory.GetFiles(basePath, "*.dll").Concat(Directory.GetFiles(basePath, "*.exe"))
                .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase);

            var result = new List<Type>();
            foreach (var file in files)
            {
                Type[] types;
                try
                {
                    var name = AssemblyName.GetAssemblyName(file);
                    if (SkippedPrefixes.Any(p => name.Name.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    types = Assembly.Load(name).GetTypes();
                }
                catch (Exception)
                {
                    continue;
                }

                result.AddRange(types.Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters)
                    .OrderBy(t => t.FullName, StringComparer.Ordinal));
            }

            return result;
        }
    }
}
