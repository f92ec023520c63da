/*
 * Loads a type by name from an assembly file after checking its strong-name signature against a
 * fixed public key token. Loading happens in a collectible AssemblyLoadContext rooted at the
 * assembly's folder. Dependencies are looked up beside the main assembly as .dll and then .exe,
 * and each is checked against the token that its reference names before it is loaded. The assembly
 * that defines IAppManagerInvocable is left to the default context.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using TalmeRo.ApplicationManager.Common;

namespace TalmeRo.ApplicationManager.ProcessHost
{
    internal static class AppManagerTypeLoaderNetCore
    {
        public static Type LoadType(string assemblyPath, string typeName)
        {
            // The bytes are read once, and the same array is both verified and loaded, so what is
            // loaded is exactly what was verified.
            var assemblyBytes = File.ReadAllBytes(assemblyPath);

            // Ensure the assembly loaded has a valid strong name with the expected public key token.
            AppManagerStrongNameValidation.VerifyStrongNameSignature(assemblyBytes,
                AssemblyName.GetAssemblyName(assemblyPath), "4f570df270576350");

            var loadContext = new AppManagerAssemblyLoadContext(assemblyPath);

            using (var memoryStream = new MemoryStream(assemblyBytes))
            {
                var assembly = loadContext.LoadFromStream(memoryStream);
                // GetType returns null for an unknown name, and GetObject turns that into an
                // ArgumentException.
                var type = assembly.GetType(typeName);
                return type;
            }
        }

        /// <summary>
        /// AssemblyLoadContext allows isolation from the main application's dependencies.
        /// </summary>
        private class AppManagerAssemblyLoadContext : AssemblyLoadContext
        {
            private readonly string assemblyDir;

            /// <inheritdoc />
            public AppManagerAssemblyLoadContext(string mainAssemblyPath) : base(true)
            {
                // A path without a directory part, such as a root or a null, is rejected here.
                this.assemblyDir = Path.GetDirectoryName(mainAssemblyPath) ??
                                   throw new ArgumentException("Full assembly path is required.",
                                       nameof(mainAssemblyPath));
            }

            /// <summary>
            /// Returning null from this method hands resolution to the default context.
            /// </summary>
            protected override Assembly Load(AssemblyName assemblyName)
            {
                // Ensure we don't attempt to load in the IAppManagerInvocable interface, thus causing a potential cast error.
                if (assemblyName.Name == typeof(IAppManagerInvocable).Assembly.GetName().Name)
                {
                    return null;
                }

                var candidates = new[]
                {
                    Path.Combine(assemblyDir, assemblyName.Name + ".dll"),
                    Path.Combine(assemblyDir, assemblyName.Name + ".exe")
                };

                // When both files exist, the .dll path wins.
                var existingCandidatePath = candidates.FirstOrDefault(File.Exists);

                Assembly assembly;
                if (!string.IsNullOrEmpty(existingCandidatePath))
                {
                    var assemblyBytes = File.ReadAllBytes(existingCandidatePath);
                    // The expected token comes from the requesting reference's name, so a
                    // dependency must carry the token that reference names.
                    AppManagerStrongNameValidation.VerifyStrongNameSignature(assemblyBytes, assemblyName,
                        AppManagerStrongNameValidation.GetPublicKeyTokenString(assemblyName));

                    using (var memoryStream = new MemoryStream(assemblyBytes))
                    {
                        assembly = this.LoadFromStream(memoryStream);
                    }
                }
                else
                {
                    return null;
                }

                return assembly;
            }
        }
    }
}
