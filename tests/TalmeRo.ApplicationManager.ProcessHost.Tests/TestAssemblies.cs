using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace TalmeRo.ApplicationManager.ProcessHost.Tests
{
    /// <summary>
    /// Assemblies built once with Mono's mcs: unsigned, signed with a test key made by `sn -k`, and
    /// delay-signed with only the vendor's public key (so its token is the vendor's, its signature empty).
    /// </summary>
    internal static class TestAssemblies
    {
        private static readonly Lazy<string> Folder = new Lazy<string>(Build);

        public static string Unsigned => Path.Combine(Folder.Value, "unsigned.dll");

        public static string TestKeySigned => Path.Combine(Folder.Value, "testkey.dll");

        public static string VendorPublicSigned => Path.Combine(Folder.Value, "vendorpublic.dll");

        /// <summary>
        /// The test host keeps a deps file, so unlike the program it does not probe its own folder for
        /// native libraries: point mscoree.dll at the stand-in copied there.
        /// </summary>
        [ModuleInitializer]
        internal static void FindMscoreeStandIn()
        {
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) =>
                name == "mscoree.dll" ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "mscoree.dll.so")) : IntPtr.Zero;
        }

        private static string Build()
        {
            var folder = Directory.CreateTempSubdirectory("apphost-tests-").FullName;
            File.WriteAllText(Path.Combine(folder, "Job.cs"), "public class Job { }");
            File.WriteAllBytes(Path.Combine(folder, "vendor.pub"), Convert.FromHexString(CommonAssemblyInfo.PublicKey));
            Run(folder, "sn", "-q -k test.snk");
            Run(folder, "mcs", "-target:library -out:unsigned.dll Job.cs");
            Run(folder, "mcs", "-target:library -keyfile:test.snk -out:testkey.dll Job.cs");
            Run(folder, "mcs", "-target:library -delaysign+ -keyfile:vendor.pub -out:vendorpublic.dll Job.cs");
            return folder;
        }

        private static void Run(string folder, string tool, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(tool, arguments) { WorkingDirectory = folder });
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"{tool} {arguments} exited with {process.ExitCode}.");
            }
        }
    }
}
