namespace TalmeRo.Interop
{
    using TalmeRo.Common;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.InteropServices;

    /// <summary>
    /// <see cref="HttpApi"/> class allow the user to configure http URL reservation in http.sys.
    /// </summary>
    public sealed class HttpApi : IDisposable
    {
        /// <summary>
        /// Guards HttpTerminate so it runs once across Dispose and the finalizer.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Initialize Win32 Http.Sys.
        /// </summary>
        /// <param name="version">The HTTPAPI_VERSION structure tells the HTTP Server API which version of the API the calling application expects.</param>
        /// <param name="flags">The flag for the type for initialization. </param>
        /// <param name="pReserved">Reserved for future use. No data is returned, The parameter must be passed in as IntPtr.Zero</param>
        /// <returns>If the function succeeds, the return value is NO_ERROR.</returns>
        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpInitialize(HTTPAPI_VERSION version, [MarshalAs(UnmanagedType.U4)] InitializeFlags flags, IntPtr pReserved);

        /// <summary>
        /// Terminate Win32 Http.Sys.
        /// </summary>
        /// <param name="flags">The flag for termnation.</param>
        /// <param name="pReserved">Reserved for future use. No data is returned, The parameter must be passed in as IntPtr.Zero</param>
        /// <returns>If the function succeeds, the return value is NO_ERROR.</returns>
        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpTerminate([MarshalAs(UnmanagedType.U4)] InitializeFlags flags, IntPtr pReserved);

        /// <summary>
        /// Query Win32 Http.Sys configration.
        /// </summary>
        /// <param name="serviceHandle">Reserved for future. Use NULL.</param>
        /// <param name="configId">An HTTP_SERVICE_CONFIG_ID enumeration type value that specifies the configuration information set.</param>
        /// <param name="pInputConfigInfo"> For future using, pointer to an input configuration structure that identifies the configuration store to be queried. Use NULL as this is not used for the HttpServiceConfigUrlAclInfo information set.</param>
        /// <param name="inputConfigInfoLength">For future using, the size, in bytes, of the structure pointed to by pInputConfigInfo. Zero as this is not used for the HttpServiceConfigUrlAclInfo information set</param>
        /// <param name="pOutputConfigInfo">A pointer to an output configuration structure that receives the information queried. This parameter can be NULL if the application only needs the return length of the information.</param>
        /// <param name="outputConfigInfoLength">The size, in bytes, of the structure pointed to by pOutputConfigInfo.</param>
        /// <param name="pReturnLength">A pointer to a variable that receives the number of bytes returned in the output configuration structure pointed by pOutputConfigInfo. If the data for the output structure is incomplete, this variable receives the number of bytes required for a buffer to hold the complete data.</param>
        /// <param name="pOverlapped">For future using, a pointer to an OVERLAPPED structure. The thread executing the HttpQueryServiceConfiguration function uses the OVERLAPPED structure's Offset, OffsetHigh, and hEvent members to perform asynchronous configuration queries against the HTTP API driver for the specified configuration information set. Use NULL because HttpQueryServiceConfiguration does not support asynchronous execution.</param>
        /// <returns>If the function succeeds, the return value is NO_ERROR, otherwise the return value is one of the WinError.h.</returns>
        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpQueryServiceConfiguration(IntPtr serviceHandle, HTTP_SERVICE_CONFIG_ID configId, IntPtr pInputConfigInfo, int inputConfigInfoLength, IntPtr pOutputConfigInfo, int outputConfigInfoLength, out int pReturnLength, IntPtr pOverlapped);

        /// <summary>
        /// Set Win32 Http.Sys configration.
        /// </summary>
        /// <param name="serviceHandle">Reserved for future. Use NULL.</param>
        /// <param name="configId">An HTTP_SERVICE_CONFIG_ID enumeration type value that specifies the configuration information set.</param>
        /// <param name="pConfigInformation">A pointer to a configuration information structure. Set this parameter to the set structure that contains the configuration information to set.</param>
        /// <param name="configInformationLength">The length, in bytes, of the structure pointed to by pConfigInformation.</param>
        /// <param name="pOverlapped">For future using, a pointer to an OVERLAPPED structure. The thread executing the HttpSetServiceConfiguration function uses the OVERLAPPED structure's Offset, OffsetHigh, and hEvent members to perform asynchronous configuration queries against the HTTP API driver for the specified configuration information set. Use NULL because HttpSetServiceConfiguration does not support asynchronous execution.</param>
        /// <returns>If the function succeeds, the return value is NO_ERROR, otherwise the return value is one of the WinError.h.</returns>
        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpSetServiceConfiguration(IntPtr serviceHandle, HTTP_SERVICE_CONFIG_ID configId, IntPtr pConfigInformation, int configInformationLength, IntPtr pOverlapped);

        /// <summary>
        /// Delete Win32 Http.Sys configration.
        /// </summary>
        /// <param name="serviceHandle">Reserved for future. Use NULL.</param>
        /// <param name="configId">An HTTP_SERVICE_CONFIG_ID enumeration type value that specifies the configuration information set.</param>
        /// <param name="pConfigInformation">A pointer to a configuration information structure. Set this parameter to the set structure that contains the configuration information to delete.</param>
        /// <param name="configInformationLength">The length, in bytes, of the structure pointed to by pConfigInformation.</param>
        /// <param name="pOverlapped">For future using, a pointer to an OVERLAPPED structure. The thread executing the HttpDeleteServiceConfiguration function uses the OVERLAPPED structure's Offset, OffsetHigh, and hEvent members to perform asynchronous deletions against the HTTP API driver for the specified configuration information set. Use NULL because HttpDeleteServiceConfiguration does not support asynchronous execution.</param>
        /// <returns>If the function succeeds, the return value is NO_ERROR, otherwise the return value is one of the WinError.h.</returns>
        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpDeleteServiceConfiguration(IntPtr serviceHandle, HTTP_SERVICE_CONFIG_ID configId, IntPtr pConfigInformation, int configInformationLength, IntPtr pOverlapped);

        /// <summary>
        /// Initializes a new instance of <see cref="HttpApi"/> class.
        /// </summary>
        public HttpApi()
        {
            // Only the configuration part of http.sys is initialised, requesting API version 1.0.
            // Dispose must terminate with the same flag so the two calls stay paired.
            var result = HttpInitialize(new HTTPAPI_VERSION(1, 0), InitializeFlags.HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            if (result != (uint)ErrorCode.NO_ERROR)
            {
                // Nothing was initialised, so the finalizer must not terminate.
                GC.SuppressFinalize(this);
                // The API returns the Win32 error code directly, so it is used as is instead of
                // being read through GetLastError.
                throw new Win32Exception((int)result);
            }
        }

        /// <summary>
        /// Gets the configuration information about the http.sys URL ACLs.
        /// </summary>
        /// <param name="urlPrefix">The specified url prefix.</param>
        /// <returns>The security descriptor.</returns>
        public string GetHttpServiceConfigUrlAclInfo(string urlPrefix)
        {
            var urlAcls = this.GetHttpServiceConfigUrlAclInfoCore(urlPrefix);
            if (urlAcls.Count > 0)
            {
                var urlAcl = urlAcls[0];
                // ToString turns a null string pointer into an empty string, so a match never
                // yields null here.
                return urlAcl.ParamDesc.ToString();
            }
            // Null means no reservation exists for the prefix, as opposed to an empty security
            // descriptor.
            return null;
        }

        /// <summary>
        /// Gets the configuration information about the http.sys URL ACLs.
        /// </summary>
        /// <returns>Return all the urlpref - securityDescriptor pairs.</returns>
        public Dictionary<string, string> GetHttpServiceConfigUrlAclInfo()
        {
            var urlPrefSDPair = new Dictionary<string, string>();
            var listOfUrlAcls = this.GetHttpServiceConfigUrlAclInfoCore(null);
            listOfUrlAcls.ForEach(urlAcl =>
            {
                // Reservations are keyed by URL prefix. Add throws if the same prefix were listed
                // twice.
                urlPrefSDPair.Add(urlAcl.KeyDesc.ToString(), urlAcl.ParamDesc.ToString());
            });
            return urlPrefSDPair;
        }

        /// <summary>
        /// Sets the configuration information about the http.sys URL ACLs.
        /// </summary>
        /// <param name="urlPrefix">The specified url prefix.</param>
        /// <param name="securityDescriptor">The specified security descriptor.</param>
        public void SetHttpServiceConfigUrlAclInfo(string urlPrefix, string securityDescriptor)
        {
            // Both values are required before any unmanaged memory is allocated.
            Argument.NotNull(securityDescriptor, nameof(securityDescriptor));
            Argument.NotNull(urlPrefix, nameof(urlPrefix));

            var httpServiceConfigUrlAclSet = new HTTP_SERVICE_CONFIG_URLACL_SET();
            httpServiceConfigUrlAclSet.KeyDesc = new HTTP_SERVICE_CONFIG_URLACL_KEY(urlPrefix);
            httpServiceConfigUrlAclSet.ParamDesc = new HTTP_SERVICE_CONFIG_URLACL_PARAM(securityDescriptor);
            // The size is that of two string pointers: 16 bytes in a 64-bit process, 8 in a 32-bit
            // one. The strings themselves live in separate unmanaged allocations made by
            // StructureToPtr and freed by DestroyStructure.
            var setSize = Marshal.SizeOf(httpServiceConfigUrlAclSet);
            IntPtr pSetBuffer = IntPtr.Zero;
            try
            {
                pSetBuffer = Marshal.AllocHGlobal(setSize);
                Marshal.StructureToPtr(httpServiceConfigUrlAclSet, pSetBuffer, false);

                var result = HttpSetServiceConfiguration(
                    IntPtr.Zero,
                    HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                    pSetBuffer,
                    setSize,
                    IntPtr.Zero);
                if (result != (uint)ErrorCode.NO_ERROR)
                {
                    throw new Win32Exception((int)result);
                }
            }
            finally
            {
                if (pSetBuffer != IntPtr.Zero)
                {
                    // Frees the strings that StructureToPtr allocated, then the buffer.
                    Marshal.DestroyStructure(pSetBuffer, typeof(HTTP_SERVICE_CONFIG_URLACL_SET));
                    Marshal.FreeHGlobal(pSetBuffer);
                }
            }
        }

        /// <summary>
        /// Deletes the configuration information about the http.sys URL ACLs.
        /// </summary>
        /// <param name="urlPrefix">The specified url prefix.</param>
        public void DeleteHttpServiceConfigUrlAclInfo(string urlPrefix)
        {
            Argument.NotNull(urlPrefix, nameof(urlPrefix));

            // Deletion is keyed by prefix alone. ParamDesc stays default, so its string field is
            // null and is marshalled as a null pointer.
            var httpServiceConfigUrlAclSet = new HTTP_SERVICE_CONFIG_URLACL_SET();
            httpServiceConfigUrlAclSet.KeyDesc = new HTTP_SERVICE_CONFIG_URLACL_KEY(urlPrefix);
            var setSize = Marshal.SizeOf(httpServiceConfigUrlAclSet);
            IntPtr pSetBuffer = IntPtr.Zero;
            try
            {
                pSetBuffer = Marshal.AllocHGlobal(setSize);
                Marshal.StructureToPtr(httpServiceConfigUrlAclSet, pSetBuffer, false);

                var result = HttpDeleteServiceConfiguration(
                    IntPtr.Zero,
                    HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo,
                    pSetBuffer,
                    setSize,
                    IntPtr.Zero);
                if (result != (uint)ErrorCode.NO_ERROR)
                {
                    throw new Win32Exception((int)result);
                }
            }
            finally
            {
                if (pSetBuffer != IntPtr.Zero)
                {
                    // Frees the strings that StructureToPtr allocated, then the buffer.
                    Marshal.DestroyStructure(pSetBuffer, typeof(HTTP_SERVICE_CONFIG_URLACL_SET));
                    Marshal.FreeHGlobal(pSetBuffer);
                }
            }
        }

        /// <summary>
        /// Dispose the resource.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // After an explicit Dispose the finalizer is skipped, since termination has already
            // been attempted.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~HttpApi()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Unmanaged http.sys resource.
        /// </summary>
        /// <param name="disposing">True if disposing managed resource.</param>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                try
                {
                    // The flag must match the one passed to HttpInitialize in the constructor.
                    var result = HttpTerminate(InitializeFlags.HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
                    // A failure is thrown only from Dispose; thrown on the finalizer thread it
                    // would end the process.
                    if (disposing && result != (uint)ErrorCode.NO_ERROR)
                    {
                        throw new Win32Exception((int)result);
                    }
                }
                finally
                {
                    // This is set in finally so HttpTerminate is attempted at most once, even when
                    // it fails and throws.
                    this.disposed = true;
                }
            }
        }

        /// <summary>
        /// Gets the configuration information about the http.sys URL ACLs.
        /// </summary>
        /// <param name="urlPrefix">The specified url prefix.</param>
        /// <returns>A list of url prefix.</returns>
        private List<HTTP_SERVICE_CONFIG_URLACL_SET> GetHttpServiceConfigUrlAclInfoCore(string urlPrefix)
        {
            var urlAcls = new List<HTTP_SERVICE_CONFIG_URLACL_SET>();
            HTTP_SERVICE_CONFIG_URLACL_QUERY inputConfig = new HTTP_SERVICE_CONFIG_URLACL_QUERY();

            // A null prefix lists every reservation through Next queries starting at token 0.
            // Otherwise one Exact query is made for that prefix.
            if (urlPrefix == null)
            {
                inputConfig.QueryDesc = HTTP_SERVICE_CONFIG_QUERY_TYPE.HttpServiceConfigQueryNext;
                inputConfig.dwToken = 0;
            }
            else
            {
                inputConfig.QueryDesc = HTTP_SERVICE_CONFIG_QUERY_TYPE.HttpServiceConfigQueryExact;
                inputConfig.KeyDesc = new HTTP_SERVICE_CONFIG_URLACL_KEY(urlPrefix);
            }

            IntPtr pInputConfig = IntPtr.Zero;
            IntPtr pOutputConfig = IntPtr.Zero;
            try
            {
                // The input buffer is allocated once and rewritten in place for every token rather
                // than reallocated per iteration.
                pInputConfig = Marshal.AllocHGlobal(Marshal.SizeOf(inputConfig));
                // Passing false is required here because AllocHGlobal memory is uninitialised.
                // With true, the marshaller would try to free whatever garbage pointers it found.
                Marshal.StructureToPtr(inputConfig, pInputConfig, false);

                // A buffer the size of the struct holds only the two string pointers and leaves no
                // room for the strings they refer to. The first query can therefore come back with
                // ERROR_INSUFFICIENT_BUFFER, and the loop grows the buffer to the size reported.
                var outputConfigSize = Marshal.SizeOf(typeof(HTTP_SERVICE_CONFIG_URLACL_SET));
                pOutputConfig = Marshal.AllocHGlobal(outputConfigSize);

                uint result;
                while (true)
                {
                    // outputConfigSize goes in as the buffer size and comes back as the byte count
                    // written or, on ERROR_INSUFFICIENT_BUFFER, the size needed. The next call
                    // reuses whatever value it holds.
                    result = HttpQueryServiceConfiguration(IntPtr.Zero, HTTP_SERVICE_CONFIG_ID.HttpServiceConfigUrlAclInfo, pInputConfig, Marshal.SizeOf(inputConfig), pOutputConfig, outputConfigSize, out outputConfigSize, IntPtr.Zero);

                    if (result == (uint)ErrorCode.NO_ERROR)
                    {
                        // PtrToStructure copies both LPWStr fields into managed strings, so the
                        // result stays valid after pOutputConfig is reallocated or freed.
                        var urlAcl = (HTTP_SERVICE_CONFIG_URLACL_SET)Marshal.PtrToStructure(pOutputConfig, typeof(HTTP_SERVICE_CONFIG_URLACL_SET));

                        urlAcls.Add(urlAcl);
                        // An exact query matches at most one reservation, so there is nothing
                        // further to fetch.
                        if (urlPrefix != null)
                        {
                            break;
                        }

                        // Enumeration walks reservations by index: token 0 returns the first
                        // entry, 1 the second, and so on until ERROR_NO_MORE_ITEMS.
                        inputConfig.dwToken++;
                        // Passing true frees the unmanaged string marshalled into KeyDesc by the
                        // previous StructureToPtr before writing again. In enumeration mode that
                        // string is null, so only dwToken changes in the buffer.
                        Marshal.StructureToPtr(inputConfig, pInputConfig, true);
                    }
                    else if (result == (uint)ErrorCode.ERROR_INSUFFICIENT_BUFFER)
                    {
                        // The buffer is replaced with one of the size the API asked for, and the
                        // same token is queried again. The new pointer is stored in pOutputConfig
                        // so the finally block frees it.
                        Marshal.FreeHGlobal(pOutputConfig);
                        pOutputConfig = Marshal.AllocHGlobal(outputConfigSize);
                        continue;
                    }
                    else if (result == (uint)ErrorCode.ERROR_NO_MORE_ITEMS || result == (uint)ErrorCode.ERROR_FILE_NOT_FOUND)
                    {
                        break;
                    }
                    else
                    {
                        throw new Win32Exception((int)result);
                    }
                }
            }
            finally
            {
                if (pInputConfig != IntPtr.Zero)
                {
                    // Frees the prefix string marshalled into KeyDesc, then the buffer.
                    Marshal.DestroyStructure(pInputConfig, typeof(HTTP_SERVICE_CONFIG_URLACL_QUERY));
                    Marshal.FreeHGlobal(pInputConfig);
                }

                if (pOutputConfig != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pOutputConfig);
                }
            }

            return urlAcls;
        }

        /// <summary>
        /// Two ushorts with Pack = 2 give the 4-byte layout HttpInitialize expects, for example 1.0
        /// as major 1 and minor 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct HTTPAPI_VERSION
        {
            public readonly ushort HttpApiMajorVersion;

            public readonly ushort HttpApiMinorVersion;

            public HTTPAPI_VERSION(ushort majorVersion, ushort minorVersion)
            {
                this.HttpApiMajorVersion = majorVersion;
                this.HttpApiMinorVersion = minorVersion;
            }
        }

        /// <summary>
        /// With CharSet.Unicode and LPWStr, the prefix is passed as a pointer to a UTF-16 string,
        /// not inline characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HTTP_SERVICE_CONFIG_URLACL_KEY
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public readonly string pUrlPrefix;

            public HTTP_SERVICE_CONFIG_URLACL_KEY(string urlPrefix)
            {
                this.pUrlPrefix = urlPrefix;
            }

            public override string ToString()
            {
                return this.pUrlPrefix ?? "";
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HTTP_SERVICE_CONFIG_URLACL_PARAM
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public readonly string pStringSecurityDescriptor;

            public HTTP_SERVICE_CONFIG_URLACL_PARAM(string securityDescriptor)
            {
                // This check applies only through this constructor. A default instance, as used
                // for deletion, still carries a null descriptor.
                Argument.NotNull(securityDescriptor, nameof(securityDescriptor));
                this.pStringSecurityDescriptor = securityDescriptor;
            }

            public override string ToString()
            {
                return this.pStringSecurityDescriptor ?? "";
            }
        }

        /// <summary>
        /// Win32 HTTP_SERVICE_CONFIG_ID enumeration, it indicates the set of configration information.
        /// </summary>
        private enum HTTP_SERVICE_CONFIG_ID
        {
            /// <summary>
            /// Configration set for IP listen only set.
            /// </summary>
            HttpServiceConfigIPListenList = 0,

            /// <summary>
            /// Configration set for query/set/delete SSL certificate information.
            /// </summary>
            HttpServiceConfigSSLCertInfo,

            /// <summary>
            /// Configration set for query/set/delete URL Reservations.
            /// </summary>
            HttpServiceConfigUrlAclInfo,

            /// <summary>
            /// Max value.
            /// </summary>
            HttpServiceConfigMax,
        }

        /// <summary>
        /// Query Type for HTTP API service configuration.
        /// </summary>
        private enum HTTP_SERVICE_CONFIG_QUERY_TYPE
        {
            /// <summary>
            /// Exact is 0 and Next is 1. These values are passed straight to the API, so the order
            /// must stay.
            /// </summary>
            HttpServiceConfigQueryExact = 0,
            HttpServiceConfigQueryNext,
            HttpServiceConfigQueryMax,
        }

        /// <summary>
        /// Error code for HTTP Win32 Api.
        /// </summary>
        private enum ErrorCode : uint
        {
            /// <summary>
            /// The operation completed successfully.
            /// </summary>
            NO_ERROR = 0,

            /// <summary>
            /// The system cannot find the file specified.
            /// </summary>
            ERROR_FILE_NOT_FOUND = 2,

            /// <summary>
            /// The data area passed to a system call is too small.
            /// </summary>
            ERROR_INSUFFICIENT_BUFFER = 122,

            /// <summary>
            /// No more data is available.
            /// </summary>
            ERROR_NO_MORE_ITEMS = 259
        }

        /// <summary>
        /// HTTP initialization flags.
        /// </summary>
        [Flags]
        private enum InitializeFlags
        {
            /// <summary>
            /// These values are passed as a 32-bit unsigned integer to HttpInitialize and
            /// HttpTerminate and must keep these exact numbers.
            /// </summary>
            HTTP_INITIALIZE_SERVER = 1,

            HTTP_INITIALIZE_CONFIG = 2,
        }

        /// <summary>
        /// Group of params when querying/deleting/setting url reservation info.
        /// </summary>
        private struct HTTP_SERVICE_CONFIG_URLACL_QUERY
        {
            /// <summary>
            /// Field order defines the unmanaged layout: query type, key pointer, then token. It
            /// must not be rearranged.
            /// </summary>
            public HTTP_SERVICE_CONFIG_QUERY_TYPE QueryDesc;

            public HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;

            public int dwToken;
        }

        /// <summary>
        /// Key then parameter, matching the order the API reads and writes. The same layout serves
        /// set, delete and query results.
        /// </summary>
        private struct HTTP_SERVICE_CONFIG_URLACL_SET
        {
            public HTTP_SERVICE_CONFIG_URLACL_KEY KeyDesc;

            public HTTP_SERVICE_CONFIG_URLACL_PARAM ParamDesc;
        }
    }
}
