using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Diagnostics;

namespace ManagedFDT
{
    /// <summary>
    /// Each downloadMetadata or downloadFile call creates a native FDT handle, runs one synchronous
    /// native call and destroys the handle again, so no native session lives between calls.
    /// </summary>
    public class FDTNativeWrapper : FileDownloadTool
    {
        public string proxyURL { get; set; }

        /// <summary>
        /// Values must match the native status codes exactly; 1 and 25 are not used.
        /// </summary>
        protected internal enum FDTStatus
        {
            FDT_OK = 0,
            FDT_ERROR = 2,
            FDT_ERR_MALLOC = 3,
            FDT_BAD_ARGS = 4,
            FDT_INCORRECT_USER_NAME = 5,
            FDT_INCORRECT_PASSWORD = 6,
            FDT_COULD_NOT_RESOLVE_HOST = 7,
            FDT_COULD_NOT_CONNECT = 8,
            FDT_HTTP_RETURNED_ERROR = 9,
            FDT_LOCAL_CERT_PROBLEM = 10,
            FDT_SSL_PEER_CERTIFICATE = 11,
            FDT_FILE_NOT_FOUND = 12,
            FDT_BAD_INDEX_FILE = 13,
            FDT_TIMEOUT = 14,
            FDT_LOCKED = 15,
            FDT_BAD_SHA1 = 16,
            FDT_BAD_SIG = 17,
            FDT_INVALID_REQ = 18,
            FDT_BACKEND_DATA_FAULT = 19,
            FDT_QUERY_NO_RESULTS = 20,
            FDT_INSUFFICIENT_DISKSPACE = 21,
            FDT_SUCCESS = FDT_OK,
            FDT_UNIFIED_NO_UPDATES = 22,
            FDT_CERT_REVOKED = 23,	    /* Certificate has been revoked */
            FDT_CRL_DOWNLOAD_FAILED = 24,	/* Failed to download CRL lists */
            FDT_NO_LICENSE = 26,	    /* No license token found, or user has not accepted EULA */
        };

        private enum FDT_OPT
        {
            FDT_OPT_EOL = 0,	/* There is no EOL value */
            FDT_OPT_ASYNCH = 15	/* non-zero indicates this should be an ansynch operation.
                                   Currently unimplemented */
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int FDTdataCB(int status, IntPtr obj, IntPtr opaque);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int FDTprogressCB(int status,
                              /**< One of FDT_* error codes */
                              string file_name,
                              /**< file being downloaded */
                              uint total_size,
                              /**< total size of file */
                              uint bytes_transferred,
                              /**< bytes downloaded at time of callback */
                              IntPtr opaque);
        /**< Opaque return value fed to callback function */

        private const uint NO_TIMEOUT = 0U;
        /// <summary>
        /// Non-zero only between initUnmanagedFDT and freeUnmanagedFDT within a single public call.
        /// </summary>
        private IntPtr unmanagedFdtObj = IntPtr.Zero; // handle to native structure
        /// <summary>
        /// Filled by onMetadataDownloadCompletion while FDT_get_data is running.
        /// </summary>
        private List<DCFileMetadata> currentMetadataResult;
        private uint g_timeout = NO_TIMEOUT;
        private string g_additionalCredentials = null;
        private uint g_numResume = 0;
        private bool g_sortResults = false;
        private bool g_authenticate = true;       /* authenticate HTTP connection */
        private bool g_verifySSLCertificate = true;     /* verify SSL Certificate during HTTPS connection */
        private bool g_disableProxy = false;           /* disable proxy completely */
        
        // native library related
        private FDTprogressCB progressCB;
        /// <summary>
        /// The delegates are kept in fields so the garbage collector does not reclaim them while
        /// native code holds their function pointers.
        /// </summary>
        private FDTdataCB metadataCB;

        public FDTNativeWrapper()
        {
            progressCB = new FDTprogressCB(onFileDownloadProgress);
            metadataCB = new FDTdataCB(onMetadataDownloadCompletion);
            try
            {
                // MainModule can throw; the exceptions caught below leave CertificateFile null
                // instead of failing construction.
                string curprocfilename = Process.GetCurrentProcess().MainModule.FileName;
                // For a process at C:\app\tool.exe this gives C:\app\data\ca-bundle.crt.
                CertificateFile = Path.GetDirectoryName(curprocfilename) + Path.DirectorySeparatorChar + @"data" + Path.DirectorySeparatorChar + "ca-bundle.crt";
            }
            catch (UnauthorizedAccessException) {/* nothin' to do here */}
            catch (UriFormatException) {/* nothin' to do here */}
        }

        /// <summary>
        /// Releases a handle left behind only if a public call was interrupted between init and
        /// free.
        /// </summary>
        ~FDTNativeWrapper()
        {
            if (unmanagedFdtObj != IntPtr.Zero) // erm... sanity check
            {
                freeUnmanagedFDT();
            }
        }

        // A managed DCFileFilter wrapper to the native FDT filter object
        public class UnmanagedDCFileFilter : DCFileFilter
        {
            /// <summary>
            /// Created by the field initializer, before the constructor body runs, which is why the
            /// constructor checks for zero first.
            /// </summary>
            internal IntPtr unmanagedFilterObj = FDT_filter_create(0);
            private Dictionary<string, string> valuesMap = new Dictionary<string, string>();
            public UnmanagedDCFileFilter(string product, string version, string os)
            {
                if (unmanagedFilterObj == IntPtr.Zero)
                    throw new UnmanagedFDTFilterException("Unable to create filter object.");
                if(product != null) this["Product"] = product;
                if(os != null) this["OS"] = os;
                if(version != null) this["Version"] = version;
            }

            public UnmanagedDCFileFilter() : this(null, null, null) { }

            ~UnmanagedDCFileFilter()
            {
                // destroy native filter object
                if (unmanagedFilterObj != IntPtr.Zero)
                    FDT_filter_destroy(unmanagedFilterObj);
            }

            public override string this[string field]
            {
                get
                {
                    string value = null;
                    valuesMap.TryGetValue(field, out value);
                    return value;
                }
                set
                {
                    // The native call may return a different filter pointer, so the field is
                    // replaced only after a non-zero result; on failure the old filter stays in
                    // use.
                    IntPtr newFilter = FDT_filter_set_options(unmanagedFilterObj, 1, field, value);
                    if (newFilter == IntPtr.Zero)
                        throw new UnmanagedFDTFilterException(string.Format("Could not set filter field [{0}] with value [{1}]", field == null ? "Null" : field, value == null ? "Null" : value));
                    unmanagedFilterObj = newFilter;
                    // The getter reads from this map, because values are never read back from the
                    // native filter.
                    valuesMap[field] = value;
                }
            }
        }

        // A managed DCFileMetadata wrapper to the native file object
        private class UnmanagedDCFileMetadata : DCFileMetadata
        {
            internal IntPtr fileObj { get; private set; }
            public UnmanagedDCFileMetadata(IntPtr fileObj)
            {
                if (fileObj == IntPtr.Zero)
                    throw new UnmanagedFDTnullPointerException("Tried to create metadata object with null fileObj pointer.");
                // A private copy is stored so the entry stays valid after the FDT handle that
                // produced it is destroyed; the finalizer destroys only this copy.
                this.fileObj = fwobj_copy(fileObj);
            }

            ~UnmanagedDCFileMetadata()
            {
                if (fileObj != IntPtr.Zero)
                    fwobj_destroy(fileObj);
            }

            public override string this[DCFileProperties property]
            {
                get
                {
                    // The enum member name is the native attribute key, so renaming a
                    // DCFileProperties member changes which attribute is read.
                    IntPtr valueIntPtr = fwobj_get(fileObj, Enum.GetName(typeof(DCFileProperties), property));
                    // A missing attribute yields null instead of an empty string.
                    return valueIntPtr == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(valueIntPtr);
                }
                set
                {
                    fwobj_put(fileObj, Enum.GetName(typeof(DCFileProperties), property), value);
                }
            }
        }

        public override DCFileFilter CreateFilter()
        {
            return new UnmanagedDCFileFilter();
        }

        public override DCFileFilter CreateFilter(string product, string version, string os)
        {
            return new UnmanagedDCFileFilter(product, version, os);
        }

        public override List<DCFileMetadata> downloadMetadata(DCFileFilter filter)
        {
            {
                // A null filter is replaced by an empty one; only filters made by this class carry
                // a native pointer.
                if (filter == null)
                    filter = new UnmanagedDCFileFilter();
                else if (!(filter is UnmanagedDCFileFilter))
                    throw new UnmanagedFDTFilterException("Invalid Filter class provided as parameter.");
            }
            initUnmanagedFDT();
            currentMetadataResult = null;
            // The metadata callback runs inside this call and sets currentMetadataResult before it
            // returns, when it delivers data.
            int call_result = FDT_get_data(ref unmanagedFdtObj, ((UnmanagedDCFileFilter)filter).unmanagedFilterObj);
            // The handle is freed before the status check, so a failed fetch does not leak it.
            freeUnmanagedFDT();
            if (call_result != (int)FDTStatus.FDT_OK || currentMetadataResult == null)
                throw new UnmanagedFDTgetDataException(call_result);
            return currentMetadataResult;
        }

        private void initUnmanagedFDT()
        {
            IntPtr unmanagedUsername = IntPtr.Zero;
            IntPtr unmanagedPassword;
            try
            {
                // A null Username or Password throws ArgumentNullException here, which is reported
                // as FDT_BAD_ARGS.
                unmanagedUsername = Marshal.SecureStringToGlobalAllocAnsi(ConnParams.Username);
                unmanagedPassword = Marshal.SecureStringToGlobalAllocAnsi(ConnParams.Password);

            }
            catch (OutOfMemoryException e)
            {
                // Only the username can have been allocated when the password conversion fails, so
                // only it is freed.
                if (unmanagedUsername != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocAnsi(unmanagedUsername);
                throw new UnmanagedFDTInitException((int)FDTStatus.FDT_ERR_MALLOC, e);
            }
            catch (ArgumentNullException e)
            {
                if (unmanagedUsername != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocAnsi(unmanagedUsername);
                throw new UnmanagedFDTInitException((int)FDTStatus.FDT_BAD_ARGS, e);
            }

            unmanagedFdtObj = FDT_create(
                IntPtr.Zero,                    //  * @param filter			LDT filter created using FDT_filter_* API functions.  Set to NULL to match any LDT file, or use ::FDT_filter_create for through user control.
                progressCB,  //  * @param progress_callback	Progress call back of type FDT_progress_cb.  Set to NULL for no callback.
                IntPtr.Zero,                    //  * @param progress_opaque		Non interpreted pointer that is passed to progress callback.
                IntPtr.Zero,                    //  * @param dnload_end_callback	End of download call back function of type FDT_download_completed_cb.  Set to NULL if no call back is desired
                IntPtr.Zero,                    //  * @param dnnload_end_opaque	Don't interpreted pointer passed to end of download call back function
                metadataCB,    //  * @param info_callback		FDT_data_cb created by the user to receive downloaded data.  Set to NULL to use internal data object
                IntPtr.Zero,                    //  * @param info_opaque		Opaque pointer passed into data callback function
                unmanagedPassword,              //  * @param password			Password if needed for proxy authentication, or NULL if not need
                unmanagedUsername,              //  * @param username			Username is needed for Proxy Authentication or NULL if not needed
                Url,                     //  * @param url			URL to dynamic content download service.
                (int)g_timeout,         //  * @param time_out		time out in seconds.  0 for no time out.
                g_additionalCredentials,//  * @param credentials		additional credentials sent with request to access backend dynamic content service
                (int)g_numResume,       //  * @param num_resume		number of times to attempt resume of downloads when download errors occur.
                Convert.ToInt32(g_sortResults),       //  * @param result_ordered	indicates if results returned is ordered based on package relationships, or is raw
                Convert.ToInt32(g_authenticate),      //  * @param auth			denotes authentication of the HTTP connection
                Convert.ToInt32(g_verifySSLCertificate),       //  * @param verify_cert		will verify SSL certificate during HTTPS connections
                CertificateFile,        //  * @param cert_file		used in conjunction with verify_cert to determine the CA certification file for verifying HTTPS certificates
                Convert.ToInt32(g_disableProxy),      //  * @param no_proxy		disables proxy completely, if FDT_NO_PROXY preference is not available
                proxyURL);                  //  * @param proxyURL		proxy server URL and port. 

            // Both credential buffers are zeroed and freed as soon as FDT_create returns, so
            // plaintext copies stay in unmanaged memory only during that call.
            Marshal.ZeroFreeGlobalAllocAnsi(unmanagedUsername);
            Marshal.ZeroFreeGlobalAllocAnsi(unmanagedPassword);

            if (unmanagedFdtObj == IntPtr.Zero)
                throw new UnmanagedFDTInitException();

            // Forces synchronous mode so callbacks run and results are complete when the native
            // calls return.
            int result = FDT_set_opts(ref unmanagedFdtObj, 
                (int) FDT_OPT.FDT_OPT_ASYNCH , /* synchronous operation */
                Convert.ToInt32(false), 
                (int) FDT_OPT.FDT_OPT_EOL);

            if (result != (int) FDTStatus.FDT_OK)
            {
                try
                {
                    freeUnmanagedFDT();
                }
                catch (UnmanagedFDTFreeException e)
                {
                    throw new UnmanagedFDTInitException(result, e);
                }
                finally
                {
                    throw new UnmanagedFDTInitException(result);
                }
            }
            // The client ID is set again after every handle creation.
            set_client(ConnParams.ClientID);
        }

        private void freeUnmanagedFDT()
        {
            // Passed by ref because the native call takes the handle's address.
            int return_status = FDT_destroy(ref unmanagedFdtObj);
            // Cleared before the status check so the finalizer never frees a handle that was
            // already passed to FDT_destroy.
            unmanagedFdtObj = IntPtr.Zero;
            if (return_status != (int)FDTStatus.FDT_OK) throw new UnmanagedFDTFreeException(return_status);
        }

        /// <summary>
        /// Returns 0 whether or not data arrived; a failure is reported through the FDT_get_data
        /// status.
        /// </summary>
        private int onMetadataDownloadCompletion(int status, IntPtr obj, IntPtr opaque)
        {
            if (status == (int)FDTStatus.FDT_OK && obj != IntPtr.Zero)
            {
                // The native list is copied into managed wrappers here, while obj is still valid.
                currentMetadataResult = getMetadataFromFwObj(obj);
            }
            return 0;
        }

        private static List<DCFileMetadata> getMetadataFromFwObj(IntPtr obj)
        {
            if (obj == IntPtr.Zero)
                throw new UnmanagedFDTnullPointerException("Tried to get metadata from null fwobj.");

            // obj is an array of fwobj references
            List<DCFileMetadata> retval = new List<DCFileMetadata>();
            // Walks a null-terminated array of pointers, advancing by the pointer size (8 bytes in
            // a 64-bit process, 4 in a 32-bit one) until a zero entry.
            for (IntPtr listPointer = fwobj_array(obj, ""), pointer;
                  dereferencePointerToPointer(listPointer, out pointer);
                  listPointer = IntPtr.Add(listPointer, Marshal.SizeOf(listPointer)))
            {
                // Each element is copied by the wrapper constructor, so nothing here refers to
                // native memory after the callback returns.
                retval.Add(new UnmanagedDCFileMetadata(pointer));
            }
            return retval;
        }

        private static bool dereferencePointerToPointer(IntPtr pointerToPointer, out IntPtr pointer)
        {
            return (pointer = Marshal.ReadIntPtr(pointerToPointer)) != IntPtr.Zero;
        }

        public override void downloadFile(DCFileMetadata metadata, Uri destinationPath)
        {
            // Also rejects null, because the is test is false for null.
            if (!(metadata is UnmanagedDCFileMetadata))
                throw new UnmanagedFDTbadMetadataException("Got no metadata or wrong metadata type, are you using different FDT types?");
            if (destinationPath == null || !destinationPath.IsFile)
                throw new UnmanagedFDTbadPathException("Bad target path for downloaded file, must be a file URI.");
            initUnmanagedFDT();
            int result = FDT_download_files_from_fileObj(ref unmanagedFdtObj, ((UnmanagedDCFileMetadata)metadata).fileObj, destinationPath.LocalPath);
            freeUnmanagedFDT();
            if (result != (int)FDTStatus.FDT_OK)
                throw new UnmanagedFDTdownload_files_from_fileObjException(result);
            // Completion is raised only after a successful download, on the calling thread, with
            // file name and path but no sizes.
            if (HasCompletedCallback)
            {
                FDTEventArgs args = new FDTEventArgs();
                args.fileName = metadata[DCFileProperties.FileName];
                args.filePath = destinationPath;
                OnDownloadCompleted(args);
            }
        }

        /// <summary>
        /// Called from native code on the downloading thread during
        /// FDT_download_files_from_fileObj.
        /// </summary>
        private int onFileDownloadProgress(int status, string file_name, uint total_size, uint bytes_transferred, IntPtr opaque)
        {
            if (HasProgressCallback)
            {
                FDTEventArgs args = new FDTEventArgs();
                args.fileName = file_name;
                args.fileTotalSize = total_size;
                args.bytesTransferred = bytes_transferred;
                OnDownloadProgress(args);
            }
            // returning the number of bytes written will indicate to the callback function that all data passed to opaque Data was correctly written.
            // returning a value different from the nbumber of bytes correctly written to opaqueData indicates to the callback function that hte operation should be aborted
            return (int) bytes_transferred;
        }
        // unmanaged library functions
        #region FDTunmanaged
        [DllImport("fdt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FDT_create(IntPtr filter,
   FDTprogressCB progress_callback,
   IntPtr progress_opaque,
   IntPtr dnload_end_callback,
   IntPtr dnnload_end_opaque,
   FDTdataCB info_callback,
   IntPtr info_opaque,
   IntPtr password,
   IntPtr username,
   string url,
   int time_out,
   string credentials, /* currently unimplemented*/ 
   int num_resume, 
   int result_ordered,
   int auth,
   int verify_cert,
   string cert_file, 
   int no_proxy,
   string proxy);

        [DllImport("fdt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int FDT_destroy(ref IntPtr FDT);
        
        [DllImport("fdt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int FDT_set_opts(ref IntPtr FDT, int opt, int val, int fdt_opt_eol_only);

        [DllImport("fdt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void set_client(string client);

        [DllImport("fdt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FDT_filter_create(int always_0);

        [DllImport("fdt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int FDT_filter_destroy(IntPtr filter);

        [DllImport("fdt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr FDT_filter_set_options(IntPtr filter, int always_1, string field, string value);
        
        [DllImport("fdt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int FDT_get_data(ref IntPtr FDT, IntPtr filter);

        [DllImport("fdt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int FDT_download_files_from_fileObj(ref IntPtr pFDT, IntPtr fileObj, string path);

        [DllImport("DataStruct.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fwobj_array(IntPtr obj, string attr);

        [DllImport("DataStruct.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fwobj_get(IntPtr obj, string attr);

        [DllImport("DataStruct.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void fwobj_put(IntPtr obj, string attr, string value);

        [DllImport("DataStruct.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fwobj_copy(IntPtr obj);

        [DllImport("DataStruct.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void fwobj_destroy(IntPtr obj);
        #endregion
    }
}
