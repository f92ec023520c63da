/*
 * Binds the strong-name verification entry point exported by mscoree.dll and wraps it, so callers
 * pass a managed byte array instead of a pointer and a length.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TalmeRo.ApplicationManager.ProcessHost
{
    public static partial class NativeMethods
    {
        [Flags]
        public enum StrongNameInputFlags : uint
        {
            None = 0U,
            ForceVerification = 1U,
            Install = 2U,
            AdminAccess = 4U,
            UserAccess = 8U,
            AllAccess = 16U,
            Runtime = 2147483648U
        }
        
        /// <summary>
        /// The SafeDirectories setting limits which directories are searched when mscoree.dll is
        /// loaded.
        /// </summary>
        [LibraryImport("mscoree.dll", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        internal static unsafe partial int StrongNameSignatureVerificationFromImage(
            nint pbBase,
            uint cbImage,
            StrongNameInputFlags dwInFlags,
            [MarshalAs(UnmanagedType.Bool)] out bool pfWasVerified);

        /// <summary>
        /// Rejects a null or empty image, then pins the array with fixed so its address stays valid
        /// during the native call. The raw HRESULT is returned unchanged.
        /// </summary>
        public static int StrongNameSignatureVerificationFromImage(
            byte[] assemblyImage,
            StrongNameInputFlags flags,
            out bool wasVerified)
        {
            if (assemblyImage == null)
            {
                throw new ArgumentNullException(nameof(assemblyImage));
            }

            if (assemblyImage.Length == 0)
            {
                throw new ArgumentException("Image cannot be empty.", nameof(assemblyImage));
            }

            unsafe
            {
                fixed (byte* pBase = assemblyImage)
                {
                    // checked would throw on a negative length rather than wrapping it to a huge
                    // unsigned size.
                    var cbImageSize = checked((uint)assemblyImage.Length);
                    return StrongNameSignatureVerificationFromImage((nint)pBase, cbImageSize, flags, out wasVerified);
                }
            }
        }

        /// <summary>
        /// Throws only for a negative HRESULT. A success code with wasVerified false returns false,
        /// and the None flag is used unless the caller passes another.
        /// </summary>
        public static bool VerifyOrThrow(byte[] assemblyImage, StrongNameInputFlags flags = StrongNameInputFlags.None)
        {
            bool wasVerified;
            var result = StrongNameSignatureVerificationFromImage(assemblyImage, flags, out wasVerified);
            if (result < 0)
            {
                Marshal.ThrowExceptionForHR(result);
            }

            return wasVerified;
        }
    }
}
