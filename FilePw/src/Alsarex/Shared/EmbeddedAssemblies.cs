/*
 * Supplies dependency assemblies from resources embedded in this assembly whenever the runtime
 * fails to resolve one. Register attaches the resolve handler once. The handler builds a resource
 * name from the requested culture and simple name, tries an exact lookup and then a
 * case-insensitive scan, loads the bytes and caches the result. One lock guards the cache, the
 * registration flag and the resource name list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Alsarex.Shared
{
    /// <summary>
    /// Embedded resource assembly resolver for Single-File publish.
    ///
    /// Dependency DLLs are embedded as resources named Embedded.[culture.]Name.dll.
    /// On startup we hook AppDomain.AssemblyResolve to read those DLLs from the
    /// embedded manifest and hand them to the CLR.
    /// </summary>
    public static class EmbeddedAssemblies
    {
        private const string PREFIX = "Embedded.";
        private static readonly object s_lock = new object();
        /// <summary>
        /// Keyed by resource name without regard to case, so a name that differs only in case hits
        /// the same entry.
        /// </summary>
        private static readonly Dictionary<string, Assembly> s_loaded =
            new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        private static bool s_registered = false;
        private static string[] s_names = null;

        public static void Register()
        {
            lock (s_lock)
            {
                // The flag is checked and set under the lock, so concurrent callers subscribe the
                // handler only once.
                if (s_registered)
                {
                    return;
                }
                s_registered = true;
            }

            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            AssemblyName request;
            try
            {
                request = new AssemblyName(args.Name);
            }
            catch (Exception)
            {
                // Returning null tells the runtime this handler cannot resolve the name.
                return null;
            }

            // For "Foo.resources, Culture=de" this gives "Embedded.de.Foo.resources.dll"; a
            // neutral culture has an empty name, giving "Embedded.Foo.dll".
            string culture = (request.CultureInfo != null && request.CultureInfo.Name != "")
                ? request.CultureInfo.Name + "."
                : "";
            string strResource = PREFIX + culture + request.Name + ".dll";

            lock (s_lock)
            {
                Assembly cached;
                if (s_loaded.TryGetValue(strResource, out cached))
                {
                    return cached;
                }

                Assembly self = typeof(EmbeddedAssemblies).Assembly;
                using (Stream stream = self.GetManifestResourceStream(strResource)
                                       ?? OpenIgnoreCase(self, strResource))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    byte[] bytes = new byte[stream.Length];
                    int total = 0;
                    // Read may return fewer bytes than requested, so it repeats until the buffer
                    // is full or the stream ends.
                    while (total < bytes.Length)
                    {
                        int read = stream.Read(bytes, total, bytes.Length - total);
                        if (read <= 0)
                        {
                            break;
                        }
                        total += read;
                    }
                    // Each byte-array load creates a new assembly, so the cache keeps later
                    // requests on the same instance.
                    cached = Assembly.Load(bytes);
                }
                s_loaded[strResource] = cached;
                return cached;
            }
        }

        private static Stream OpenIgnoreCase(Assembly self, string strResource)
        {
            // Runs only under s_lock from the handler; the list is fetched once and reused.
            if (s_names == null)
            {
                s_names = self.GetManifestResourceNames();
            }

            foreach (string strName in s_names)
            {
                if (string.Equals(strName, strResource, StringComparison.OrdinalIgnoreCase))
                {
                    return self.GetManifestResourceStream(strName);
                }
            }
            return null;
        }
    }
}
