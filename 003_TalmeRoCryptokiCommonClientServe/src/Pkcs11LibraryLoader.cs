using Net.Pkcs11Interop.Common;
using System;
using System.IO;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    /// <summary>
    /// Helper utility to load the PKCS#11 library (DLL). We don't know exactly where the PKCS#11 library DLL is.
    /// It usually resides in System32 or SysWOW64 on Windows, but it may be different for different chipsets.
    /// </summary>
    /// <typeparam name="T">Class must implement IDisposable, since the PKCS#11 library must be disposed properly.</typeparam>
    internal class Pkcs11LibraryLoader<T> where T : IDisposable
    {
        private readonly Chipset chipset;
        private readonly string dllName;

        public Pkcs11LibraryLoader(Chipset chipset)
        {
            this.chipset = chipset;
        }

        public Pkcs11LibraryLoader(string dllName)
        {
            this.dllName = dllName;
        }

        /// <summary>
        /// Loads the PKCS#11 library, using the correct DLL, depending on the chipset.
        /// Also tries to find the PKCS#11 library DLL in multiple locations, since we don't know exactly where it is installed on the system.
        /// Also tries to get the correct DLL depending on the chipset, since the chipsets must use different DLL files.
        /// Also tries multiple locations, just to be sure.
        /// The returned library must be diposed properly when done.
        /// </summary>
        /// <param name="loadPkcs11Library">Function that will be responsible to load the PKCS#11 library, knowing the full DLL path.</param>
        /// <returns>Returns the found PKCS#11 library, or null.</returns>
        public T Load(Func<string,T> loadPkcs11Library)
        {
            var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // An explicit DLL name takes precedence over the chipset's default name.
            var dllName = this.dllName ?? Pkcs11Utils.GetPkcs11LibraryDllName(chipset);

            // Yes, we should look in multiple locations, because computers could be x86, x64, and also with different chipsets.
            var locations = new[]
            {
                "System32",
                "SysWOW64"
            };

            // We're trying to find the DLL path manually, assuming that the library DLL does not always exist in the same place,
            // and the solution with only loading with the correct chipset does not quite work for us, because we may not have
            // any DLL on the PATH.
            foreach (var location in locations)
            {
                try
                {
                    var baseDir = Path.Combine(windowsDir, location);
                    var dllPath = Path.Combine(baseDir, dllName);

                    // Skips names that resolve outside the system folder, e.g. a name with ".." or
                    // an absolute path.
                    if (!IsInsideFolder(baseDir, dllPath))
                    {
                        continue;
                    }

                    // System32 is tried before SysWOW64; the first one that loads wins.
                    var library = loadPkcs11Library(dllPath);

                    if (library != null)
                    {
                        return library;
                    }
                }
                catch (UnmanagedException)
                {
                    // Just go to next location...
                }
            }
            // Null for reference types when no location loads; callers must check.
            return default(T);
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            // The trailing separator keeps a sibling folder such as "System32x" from matching the
            // "System32" prefix.
            var folderFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var pathFull = Path.GetFullPath(path);
            return pathFull.StartsWith(folderFull, StringComparison.OrdinalIgnoreCase);
        }
    }
}
