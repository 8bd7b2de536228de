/*
 * Defines the abstract download tool that callers program against: a subclass supplies filter
 * creation, metadata download and file download, and reads the connection parameters, Url and
 * CertificateFile held here. Progress and completion reach callers through two events that
 * subclasses raise via OnDownloadProgress and OnDownloadCompleted, checking HasProgressCallback or
 * HasCompletedCallback first so event arguments are built only when someone listens. Filters and
 * metadata are opaque indexer types, so each subclass keeps its own concrete forms and can reject
 * ones made by another subclass.
 */
using System;
using System.Collections.Generic;
using System.Security;

namespace ManagedFDT
{
    public abstract class FileDownloadTool
    {
        public delegate void FDTEventHandler(FileDownloadTool sender, FDTEventArgs e);
        public event FDTEventHandler FileDownloadProgress;
        public event FDTEventHandler FileDownloadComplete;
        /// <summary>
        /// Never null after construction, since the constructor substitutes an empty DCConnParams;
        /// its Username, Password and ClientID may still be null, and only the constructor can
        /// replace the object.
        /// </summary>
        public DCConnParams ConnParams { get; private set; }

        public string Url { get; set; }

        public string CertificateFile { get; set; }

        public FileDownloadTool() : this(null) { }
        public FileDownloadTool(DCConnParams connParams)
        {
            ConnParams = connParams != null ? connParams : new DCConnParams();
        }

        public class FDTEventArgs : EventArgs
        {
            public string fileName { get; set; }
            public uint fileTotalSize { get; set; }
            public uint bytesTransferred { get; set; }
            public Uri filePath { get; set; }
        }

        /// <summary>
        /// Lets a subclass skip building FDTEventArgs, for example on every native progress
        /// callback, when no handler is attached.
        /// </summary>
        protected bool HasProgressCallback { get { return FileDownloadProgress != null; } }
        protected bool HasCompletedCallback { get { return FileDownloadComplete != null; } }

        protected virtual void OnDownloadProgress(FDTEventArgs e)
        {
            if(FileDownloadProgress != null)
                FileDownloadProgress(this, e);
        }

        protected virtual void OnDownloadCompleted(FDTEventArgs e)
        {
            if (FileDownloadComplete != null)
                FileDownloadComplete(this, e);
        }

        public class DCConnParams
        {
            public virtual SecureString Username { get; set; }
            public virtual SecureString Password { get; set; }
            public virtual string ClientID { get; set; }
        }

        public abstract class DCFileFilter
        {
            public abstract string this[string s] { get; set; }
        }

        /// <summary>
        /// The native wrapper passes Enum.GetName of a member as the attribute name, so renaming a
        /// member changes which native field is read or written.
        /// </summary>
        public enum DCFileProperties
        {
            Index,
            Product,
            ProductDisplayName,
            OS,
            OSDisplayName,
            Version,
            VersionDisplayName,
            MajorVersion,
            MinorVersion,
            SubMinorVersion,
            Vendor,
            Bundle,
            FileName,
            FileType,
            FileSize,
            FileDate,
            FileComment,
            FileDescription,
            FileRevision,
            PackageKey,
            ApplicationCategory,
            FileDisplayName,
            MD5,
            Order,
            Latest,
            CPSignature,
            SHA1,
            DownloadURL,
            URL,
        }

        public abstract class DCFileMetadata
        {
            public abstract string this[DCFileProperties property] { get; set; }
        }

        public abstract DCFileFilter CreateFilter();
        public abstract DCFileFilter CreateFilter(string product, string version, string os);
        public abstract List<DCFileMetadata> downloadMetadata(DCFileFilter filter);
        public abstract void downloadFile(DCFileMetadata metadata, Uri destinationPath);
    }
}
