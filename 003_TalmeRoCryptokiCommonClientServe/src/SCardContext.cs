using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace TalmeRo.Cryptoki.Common.ClientServerApi
{
    /// <summary>
    /// Provides a managed wrapper for unmanaged SCardContext object.
    /// </summary>
    /// <remarks>
    /// This class encapsulates unmanaged SCardContext object received from SCardEstablishContext.
    /// It also provides methods for disposing (and consequently releasing) the object.
    /// </remarks>
    public class SCardContext : IDisposable
    {
        /// <summary>
        /// Handle returned by SCardEstablishContext; it is released only through Dispose.
        /// </summary>
        private readonly IntPtr contextPtr;
        private bool disposed;

        /// <summary>
        /// Scope of the SmartCard context.
        /// </summary>
        private enum SCardScope : uint
        {
            /// <summary>
            /// The context is a user context, and any database operations are performed
            /// within the domain of the user.
            /// </summary>
            SCARD_SCOPE_USER = 0,
            /// <summary>
            /// The context is that of the current terminal, and any
            /// database operations are performed within the domain of that terminal.
            /// (Calling application must have appropriate access permissions for any
            /// database actions.)
            /// </summary>
            SCARD_SCOPE_TERMINAL = 1,
            /// <summary>
            /// The context is the system context, and any database operations are
            /// performed within the domain of the system. (Calling application
            /// must have appropriate access permissions for any database actions.)
            /// </summary>
            SCARD_SCOPE_SYSTEM = 2
        }

        /// <summary>
        /// Status values of various SmartCard functions.
        /// Currently this code can handle only value SCARD_S_SUCCESS.
        /// Other values result in an exception.
        /// </summary>
        private enum SCardStatus : uint
        {
            /// <summary>
            /// Only SCARD_S_SUCCESS passes ThrowOnError; every other value, listed or not, throws.
            /// </summary>
            SCARD_S_SUCCESS = 0,
            ERROR_INVALID_HANDLE = 6,
            SCARD_E_NO_SERVICE = 0x8010001d
        }

        /// <summary>
        /// Initializes a new SCardContext within a user scope.
        /// </summary>
        /// <returns>The SCardContext object.</returns>
        public static SCardContext Establish()
        {
            // User scope keeps resource-manager database operations within the calling user's
            // domain.
            SCardStatus lRet = SCardEstablishContext(SCardScope.SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out IntPtr hContext);
            ThrowOnError(nameof(SCardEstablishContext), lRet);

            return new SCardContext(hContext);
        }

        [DllImport("winscard.dll")]
        private static extern SCardStatus SCardEstablishContext(SCardScope dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll")]
        private static extern SCardStatus SCardReleaseContext(IntPtr hContext);

        /// <summary>
        /// Cancels all pending actions using a specified context.
        /// Can perform deadlock.
        /// </summary>
        /// <remarks>
        /// Note that this function can block in some situations.
        /// https://stackoverflow.com/questions/29520096/scardcancel-blocks-net-vs-anonymous-c-code
        /// </remarks>
        [DllImport("winscard.dll")]
        private static extern SCardStatus SCardCancel(IntPtr hContext);

        private SCardContext(IntPtr contextPtr)
        {
            this.contextPtr = contextPtr;
        }

        /// <summary>
        /// Cancels all pending actions using the context and then releases it.
        /// </summary>
        public void Dispose()
        {
            // The flag is set before the native calls, so a second Dispose does nothing even if
            // the first one threw.
            if (!disposed)
            {
                disposed = true;

                if (contextPtr != IntPtr.Zero)
                {
                    // Pending actions are cancelled before the release; the release runs in
                    // finally so the handle is freed even if the cancel reports an error.
                    try
                    {
                        // https://stackoverflow.com/questions/29520096/scardcancel-blocks-net-vs-anonymous-c-code
                        // Note that this function can block in some situations.
                        ThrowOnError(nameof(SCardCancel), SCardCancel(contextPtr));
                    }
                    finally
                    {
                        // If both calls fail, the release exception replaces the cancel exception.
                        ThrowOnError(nameof(SCardReleaseContext), SCardReleaseContext(contextPtr));
                    }
                }
            }
        }

        /// <summary>
        /// The message shows the status name and its hex form, for example "failed with error code
        /// SCARD_E_NO_SERVICE (0x8010001D)".
        /// </summary>
        private static void ThrowOnError(string methodName, SCardStatus status)
        {
            if (status != SCardStatus.SCARD_S_SUCCESS)
                throw new CryptographicException(string.Format("Method '{0}' failed with error code {1} (0x{2:X8}).", methodName, status, (uint)status));
        }
    }
}
