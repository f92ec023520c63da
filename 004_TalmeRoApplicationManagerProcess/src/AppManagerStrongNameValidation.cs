/*
 * Checks assemblies before they are loaded. VerifyStrongNameSignature reads the image with
 * Mono.Cecil and compares its public key token with an expected hex string. It then asks the
 * native strong-name API to verify the signature over the same bytes. GetPublicKeyTokenString
 * produces that hex form from an AssemblyName, and the type loader uses it as the expected value
 * for dependencies.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using TalmeRo.ApplicationManager.Common;
using Mono.Cecil;

namespace TalmeRo.ApplicationManager.ProcessHost
{
    public static class AppManagerStrongNameValidation
    {
        /// <summary>
        /// Renders each byte as two lowercase hex digits, so bytes 0x0A 0xFF become "0aff", and
        /// compares the result ignoring case. A null or empty token fails as unsigned before any
        /// comparison.
        /// </summary>
        public static void VerifyPublicKeyToken(byte[] publicKeyToken, string expectedPublicKeyToken)
        {
            string hash = string.Empty;

            if (publicKeyToken != null)
            {
                var tokenString = string.Concat(publicKeyToken.Select(b => b.ToString("x2")));
                hash = tokenString;
            }

            if (string.IsNullOrEmpty(hash))
            {
                throw new InvalidOperationException("A strongly-named assembly is required.");
            }

            if (!hash.Equals(expectedPublicKeyToken, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new InvalidOperationException(
                    "The located assembly's manifest definition does not match the expected token.");
            }
        }

        /// <summary>
        /// Verifies that the assembly has a strong-name signature and matches the given public key token
        /// </summary>
        /// <param name="assemblyFullName">The assembly name being verified</param>
        public static void VerifyStrongNameSignature(byte[] assemblyImageBytes, AssemblyName assemblyFullName,
            string expectedPublicKeyToken)
        {
            if (assemblyImageBytes == null || assemblyImageBytes.Length == 0)
            {
                throw new ArgumentNullException(nameof(assemblyImageBytes));
            }

            using (var stream = new MemoryStream(assemblyImageBytes))
            {
                // The token is read from the image's own metadata rather than from the
                // AssemblyName argument, so the check covers the exact bytes that will be loaded.
                var assemblyDef = AssemblyDefinition.ReadAssembly(stream);
                var nameRef = assemblyDef.Name;

                VerifyPublicKeyToken(nameRef.PublicKeyToken, expectedPublicKeyToken);

                bool verified;
                var result = NativeMethods.StrongNameSignatureVerificationFromImage(assemblyImageBytes,
                    NativeMethods.StrongNameInputFlags.ForceVerification, out verified);
                // Success requires both a zero HRESULT and the verified flag being set.
                if (result == 0 && verified)
                {
                    return;
                }

                //Convert the HRESULT to an exception
                try
                {
                    // ThrowExceptionForHR throws only for failing HRESULTs; whatever it raises is
                    // wrapped with the assembly name.
                    Marshal.ThrowExceptionForHR(result);
                }
                catch (Exception ex)
                {
                    throw new AppManagerInvocationException(
                        $"Failed to verify the StrongName signature for the assembly '{assemblyFullName}'.", ex);
                }

                // Reached when the HRESULT was not a failure but the signature was not verified,
                // for example a result of 0 with verified false.
                if (!verified)
                {
                    throw new AppManagerInvocationException(
                        $"The StrongName signature for the assembly '{assemblyFullName}' was not verified.");
                }
            }
        }

        /// <summary>
        /// Returns the Public Key token for the name, otherwise an empty string.
        /// </summary>
        public static string GetPublicKeyTokenString(AssemblyName assemblyName)
        {
            // Unlike VerifyPublicKeyToken, an unsigned name returns an empty string here instead
            // of throwing.
            if (assemblyName == null)
            {
                throw new ArgumentNullException(nameof(assemblyName));
            }

            var keyTokenBytes = assemblyName.GetPublicKeyToken();

            if (keyTokenBytes is null || keyTokenBytes.Length == 0)
            {
                return string.Empty;
            }

            var tokenString = string.Concat(keyTokenBytes.Select(b => b.ToString("x2")));
            return tokenString;
        }
    }
}
