/*
 * Acts as the JSON-RPC target that loads a type from an assembly on disk and creates an instance
 * of it. It then either invokes that instance under an optional named mutex, or asks it for
 * upgrade details and launches the updater it names. GetObject routes every load through
 * AppManagerTypeLoaderNetCore, which checks strong-name signatures before the type is resolved.
 * Invoke holds the mutex for the whole call and wraps any failure that is not already an
 * AppManagerInvocationException so that it carries the path and type name. Upgrade unpacks a
 * version and state pair, fetches the upgrade details, and checks the updater file's version and
 * SHA1 hash before starting the process.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

using TalmeRo.ApplicationManager.Common;

namespace TalmeRo.ApplicationManager.ProcessHost
{
    public class AppManagerHostProcess : IAppManagerAsync
    {
        /// <summary>
        /// Throws when the type name is empty, when the loader finds no type, or when creation
        /// yields null. A type that does not implement T fails at the cast with
        /// InvalidCastException, which Invoke and GetUpgradeDetails then wrap.
        /// </summary>
        private static T GetObject<T>(string assemblyPath, string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                throw new ArgumentNullException(nameof(typeName));
            }

            var type = AppManagerTypeLoaderNetCore.LoadType(assemblyPath, typeName);
            if (type == null)
            {
                throw new ArgumentException("Type not found in assembly.");
            }
            // Passing true lets Activator use a non-public parameterless constructor.
            var instance = (T)Activator.CreateInstance(type, true);
            if (instance == null)
            {
                throw new ArgumentException("Type cannot be instantiated.", nameof(typeName));
            }
            return instance;
        }

        public Task<Version> GetVersionNumber()
        {
            throw new NotImplementedException("This method should be handled by the main Application Manager service.");
        }

        public Task<AppManagerResult> Invoke(string assemblyPath, string typeName, StateData stateData, MutexRequest request)
        {
            using (var mutex = AppManagerMutex.Obtain(request))
            {
                try
                {
                    AppManagerResult result;

                    // When the mutex was not obtained, a null request maps to FailedWithoutMutex
                    // and any other request means the wait timed out.
                    if (!mutex.Obtained)
                    {
                        if (request == null)
                        {
                            result = new AppManagerResult(AppManagerResultStatus.FailedWithoutMutex);
                        }
                        else
                        {
                            result = new AppManagerResult(AppManagerResultStatus.TimeoutWaitingForMutex);
                        }
                    }
                    else
                    {
                        var proxy = GetObject<IAppManagerInvocable>(assemblyPath, typeName);
                        // A null stateData passes a null state to the invocable.
                        var state = (stateData == null) ? null : stateData.ToObject();
                        // mutex.Waited is true only when the named mutex already existed and this
                        // call had to wait for it.
                        result = proxy.Invoke(mutex.Waited, state);
                        if (result == null)
                        {
                            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                                "Null result returned in delegate by proxy.Invoke with path '{0}' and type '{1}'",
                                assemblyPath, typeName));
                        }
                    }

                    return Task.FromResult(result);
                }
                catch (AppManagerInvocationException)
                {
                    // Exceptions that are already wrapped, including strong-name failures raised
                    // while loading, pass through unchanged so they are not wrapped twice.
                    throw;
                }
                catch (Exception exception)
                {
                    throw new AppManagerInvocationException(assemblyPath, typeName, exception);
                }
                finally
                {
                    // Runs before the using block disposes the mutex, so ownership is released
                    // before the handle is closed.
                    mutex.ReleaseIfObtained();
                }
            }
        }

        /// <summary>
        /// Upgrades the current service by executing an updater executable.
        /// </summary>
        /// <param name="assemblyPath">The assembly path.</param>
        /// <param name="typeName">The type name.</param>
        /// <param name="stateData">The state data.</param>
        /// <param name="timeout">The timeout.</param>
        /// <returns>
        /// Returns a successful result once the process that will update this service has been started.
        /// </returns>
        public Task<AppManagerResult> Upgrade(string assemblyPath, string typeName, StateData stateData, int timeout)
        {
            // stateData must decode to an object array whose first element is a version string
            // such as "2.1.0" and whose second element is the state for the details provider. Any
            // other shape fails with a cast, index or parse exception, and this method does not
            // wrap it.
            if (stateData == null)
            {
                throw new ArgumentNullException(nameof(stateData));
            }

            var versionAndState = (object[])stateData.ToObject();
            var version = Version.Parse((string)versionAndState[0]);
            var state = versionAndState[1];
            var details = GetUpgradeDetails(assemblyPath, typeName, state);
            if (details == null)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    "Null details returned in delegate with path '{0}' and type '{1}'",
                    assemblyPath, typeName));
            }
            // Validation runs before Process.Start, so an updater that is missing, not newer, or
            // has a mismatched hash is never launched.
            this.ValidateUpgrader(details, version);
            var startInfo = new ProcessStartInfo(details.FilePath, details.Arguments);
            // The Process object is disposed at once while the updater keeps running, so Success
            // means only that the updater was started, not that it succeeded.
            Process.Start(startInfo)?.Dispose();
            return Task.FromResult(new AppManagerResult(AppManagerResultStatus.Success));
        }

        /// <summary>
        /// Null arguments throw inside the try block, so they also reach the caller wrapped in
        /// AppManagerInvocationException.
        /// </summary>
        public AppManagerUpgradeDetails GetUpgradeDetails(string assemblyPath, string typeName, object state)
        {
            try
            {
                var provider = GetObject<IAppManagerUpgradeDetailsProvider>(
                    assemblyPath ?? throw new ArgumentNullException(nameof(assemblyPath)),
                    typeName ?? throw new ArgumentNullException(nameof(typeName)));

                return provider.GetDetails(state);
            }
            catch (Exception exception)
            {
                throw new AppManagerInvocationException(assemblyPath, typeName, exception);
            }
        }

        private void ValidateUpgrader(AppManagerUpgradeDetails details, Version currentVersion)
        {
            if (details == null)
            {
                throw new ArgumentNullException(nameof(details));
            }

            if (!File.Exists(details.FilePath))
            {
                throw new FileNotFoundException("The upgrader file was not found.", details.FilePath);
            }

            // For example, with current version 1.2.0, details that report 1.2.0 or 1.1.9 are
            // rejected and 1.3.0 passes.
            if (details.Version <= currentVersion)
            {
                throw new InvalidOperationException("The service does not need to be updated.");
            }

            // The string comparison is ordinal and case-sensitive, so the expected value must
            // match Convert.ToBase64String output exactly.
            if (GetHash(details.FilePath) != details.Sha1HashInBase64)
            {
                throw new InvalidOperationException("The upgrader file is not valid.");
            }
        }

        /// <summary>
        /// Gets the base-64 encoded hash of the file.
        /// </summary>
        /// <param name="filePath">Full path of the file to be hashed.</param>
        /// <returns>The base-64 encoded SHA1 hash of the file.</returns>
        /// <exception cref="ArgumentException">The filePath cannot be null or empty - filePath</exception>
        /// <exception cref="InvalidOperationException">Could not create SHA1 instance.</exception>
        public static string GetHash(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("Value cannot be null or empty.", nameof(filePath));
            }

            // Hashes the whole file stream; a missing file throws from File.OpenRead.
            using (var sha1 = SHA1.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    if (sha1 == null)
                    {
                        throw new InvalidOperationException("Unable to create SHA1 instance.");
                    }
                    return Convert.ToBase64String(sha1.ComputeHash(stream));
                }
            }
        }
    }
}
