/*
 * Stores byte arrays in files encrypted with Windows DPAPI for the current user and reads them
 * back, in synchronous and asynchronous forms. The writers check the size, create the folder,
 * protect the bytes and overwrite the file. The readers load the whole file into a MemoryStream
 * and unprotect its buffer. No entropy is passed, so only the same Windows user account can
 * decrypt the files. Files are opened with FileShare.Read, so other readers may open them at the
 * same time.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace JALMERIX.OpenIDConnect.Login
{

    public static class CryptProtectFile
    {
        /// <summary>
        /// Enforced by the asynchronous reader and both writers; the synchronous reader checks only
        /// against int.MaxValue.
        /// </summary>
        public const int DATALIMIT = 10485760; //10*1024*1024 Bytes = 10MB

        /// <summary>
        /// Returns the decrypted contents of path; content that was not protected for this user
        /// throws from Unprotect.
        /// </summary>
        public static byte[] DecryptAndRetrieveData(string path)
        {
            byte[] plainText;
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // check against integer capacity for the MemoryStream below
                var filestreamLength = fileStream.Length;
                if (filestreamLength > int.MaxValue)
                    throw new IOException(string.Format("File to decrypt exceeds MemoryStream capacity. Length of File {0}. File {1}", fileStream.Length, path));

                // Sizing the stream to the file length makes GetBuffer return exactly the file
                // bytes, without the copy that ToArray would make.
                using (var memoryBytes = new MemoryStream((int)filestreamLength))
                {
                    fileStream.CopyTo(memoryBytes);
                    plainText = ProtectedData.Unprotect(
                        memoryBytes.GetBuffer(),
                        null,
                        DataProtectionScope.CurrentUser);
                }
            }
            return plainText;
        }

        /// <summary>
        /// Opens the file on the thread pool, copies it asynchronously and refuses files over
        /// DATALIMIT, which also keeps the int cast below in range.
        /// </summary>
        public static async Task<byte[]> DecryptAndRetrieveDataAsync(string path)
        {
            byte[] plainText;
            using (FileStream fileStream = await Task.Run(() => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                // Check file lenght
                var fileLength = fileStream.Length;
                if (fileLength > DATALIMIT)
                {
                    throw new IOException(string.Format("File exceeds 10MB limit. Length of File {0}. File {1}", fileStream.Length, path));
                }
                using (MemoryStream memoryBytes = new MemoryStream((int)fileLength))
                {
                    await fileStream.CopyToAsync(memoryBytes);
                    plainText = ProtectedData.Unprotect(
                        memoryBytes.GetBuffer(),
                        null,
                        DataProtectionScope.CurrentUser);
                }
            }

            return plainText;
        }

        /// <summary>
        /// Replaces any existing file, because FileMode.Create truncates it. The size test is a
        /// lifted comparison, so a null array passes it and reaches Protect.
        /// </summary>
        public static void EncryptAndStoreData(string path, byte[] data)
        {
            //Check data Length
            if (data?.Length > DATALIMIT)
                throw new IOException(string.Format("File exceeds 10MB limit. Length of File {0}. File {1}", data?.Length, path));

            //Write to file
            //protect data in memory whilst writing to disk to delay chance of decryption in the event of physical memory swap

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream fileStream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            {
                var protectedData = ProtectedData.Protect(
                    data,
                    null,
                    DataProtectionScope.CurrentUser);
                fileStream.Write(protectedData, 0, protectedData.Length);
            }
        }

        /// <summary>
        /// Asynchronous twin of EncryptAndStoreData: folder creation and file opening run on the
        /// thread pool, and the ciphertext is written with WriteAsync.
        /// </summary>
        public static async Task EncryptAndStoreDataAsync(string path, byte[] data)
        {

            //Check data Length
            if (data?.Length > DATALIMIT)
                throw new IOException(string.Format("File exceeds 10MB limit. Length of File {0}. File {1}", data?.Length, path));

            //Write to file
            //protect data in memory whilst writing to disk to delay chance of decryption in the event of physical memory swap
            using (FileStream fileStream = await Task.Run(() => {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                return new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            }))
            {
                var protectedData = ProtectedData.Protect(
                    data,
                    null,
                    DataProtectionScope.CurrentUser);

                await fileStream.WriteAsync(protectedData, 0, protectedData.Length);
            }

        }

    }
}
