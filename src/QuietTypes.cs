using System;
using System.Collections.Generic;
using System.Reflection;

namespace MoonRotation
{
    // Looks types up by full name without the warnings AccessTools.TypeByName logs for misses.
    // Hits are kept for good. Misses carry the assembly generation they were scanned at, and an
    // assembly load bumps the generation, so types from assemblies loaded later still get found.
    internal static class QuietTypes
    {
        private static readonly Dictionary<string, Type> _hits = new Dictionary<string, Type>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> _misses = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly object _lock = new object();
        private static int _generation;

        static QuietTypes()
        {
            try
            {
                // Assembly loads may come from other threads, so the bump takes the lock.
                AppDomain.CurrentDomain.AssemblyLoad += (s, e) => { lock (_lock) { _generation++; } };
            }
            catch
            {
                // Without the event the generation stays at 0 and misses are not retried.
            }
        }

        internal static Type Find(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }
            int generation;
            lock (_lock)
            {
                Type hit;
                if (_hits.TryGetValue(fullName, out hit))
                {
                    return hit;
                }
                int miss;
                // A miss is trusted only if no assembly has loaded since it was recorded.
                if (_misses.TryGetValue(fullName, out miss) && miss == _generation)
                {
                    return null;
                }
                // Taken before the scan: if an assembly loads during the scan, the stored miss is
                // already stale and the next call scans again.
                generation = _generation;
            }
            // Scan without the lock held, so an assembly load can still bump the generation.
            Type found = Scan(fullName);
            lock (_lock)
            {
                if (found != null)
                {
                    _hits[fullName] = found;
                    // A later hit overrides any earlier miss for the name.
                    _misses.Remove(fullName);
                }
                else
                {
                    _misses[fullName] = generation;
                }
            }
            return found;
        }

        private static Type Scan(string fullName)
        {
            Assembly[] assemblies;
            try
            {
                assemblies = AppDomain.CurrentDomain.GetAssemblies();
            }
            catch
            {
                return null;
            }
            // When several assemblies define the name, the first one in GetAssemblies order wins.
            foreach (Assembly asm in assemblies)
            {
                Type type = null;
                try
                {
                    type = asm.GetType(fullName, false);
                }
                catch
                {
                    // Keep scanning; the next assembly may have it.
                }
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }
    }
}
