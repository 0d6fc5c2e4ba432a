/*
 * Loads provider assemblies by name, optionally from a subfolder of the application base
 * directory, and caches each result so repeated requests return the same Assembly object. A
 * subfolder is accepted only if it is relative, contains no .. sequence and still resolves inside
 * the base; otherwise the error callback is invoked and null is returned.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;

namespace Studio.ADOServer.Miscellaneous
{
    /// <summary>
    /// Central provider-DLL loader. Consolidates the Assembly.LoadWithPartialName and
    /// Assembly.LoadFrom call sites behind a cache with path validation
    /// (reject traversal outside the application base directory).
    /// </summary>
    internal static class AssemblyLoader
    {
        private static readonly ConcurrentDictionary<string, Assembly> s_assemblyCache =
            new ConcurrentDictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        internal static Assembly LoadAssembly(string assembly, string assemblyDir, Action<string> logError)
        {
            if (!string.IsNullOrEmpty(assemblyDir))
            {
                if (Path.IsPathRooted(assemblyDir) || assemblyDir.IndexOf("..", StringComparison.Ordinal) >= 0)
                {
                    logError("AssemblyDir rejected (must be relative without '..' traversal): " + assemblyDir);
                    return null;
                }

                string baseDir = Path.GetDirectoryName(typeof(AssemblyLoader).Assembly.Location);
                string dir = Path.GetFullPath(Path.Combine(baseDir, assemblyDir));
                if (!dir.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                    !dir.Equals(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    logError("AssemblyDir resolves outside application base: " + assemblyDir);
                    return null;
                }

                // If the DLL is not present in the chosen folder, loading falls back to the
                // partial-name lookup below.
                string dllPath = Path.Combine(dir, assembly + ".dll");
                if (File.Exists(dllPath))
                {
                    // Cache keys are full paths here and bare names below, compared without regard
                    // to case; under a race GetOrAdd may run the loader more than once, but only
                    // one result is stored.
                    return s_assemblyCache.GetOrAdd(dllPath, _ => Assembly.LoadFrom(dllPath));
                }
            }

            return s_assemblyCache.GetOrAdd(assembly, name => Assembly.LoadWithPartialName(name));
        }
    }
}
