using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using ValteTra.Helper.Log;
using ValteTra.NativeCode;

namespace ValteTra.Helper
{
    /// <summary>
    /// Authenticode signatures of files and the chains of their signer certificates.
    /// </summary>
    public static class CertificateHelper
    {
        private static readonly Type _source = typeof(CertificateHelper);

        /// <summary>
        /// The certificate that signed the file, or null when the file is not signed.
        /// </summary>
        public static X509Certificate2 GetCertificate(string file)
        {
            try
            {
                return new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.DebugFormat(_source, "No signer certificate for {0}: {1}", file, ex.Message);
                return null;
            }
        }

        public static string GetFileSigner(string file)
        {
            X509Certificate2 cert = GetCertificate(file);
            return cert == null ? null : cert.GetNameInfo(X509NameType.SimpleName, false);
        }

        /// <summary>
        /// The root of the signer's chain, or null when the file is not signed.
        /// </summary>
        public static X509Certificate2 GetRootCertificate(string file)
        {
            X509Certificate2 cert = GetCertificate(file);
            if (cert == null)
            {
                return null;
            }
            using (X509Chain chain = CreateChain())
            {
                try
                {
                    chain.Build(cert);
                }
                catch (Exception ex) when (EnvironmentHelper.IsUnix && (ex is NotSupportedException || ex is ArgumentException))
                {
                    // Mono finds the chain's certificates, then cannot check an ECC key or an ECDSA signature.
                }
                return chain.ChainElements.Count > 0 ? chain.ChainElements[chain.ChainElements.Count - 1].Certificate : cert;
            }
        }

        /// <summary>
        /// The status flags of all the chain's elements together; null when no chain could be built.
        /// </summary>
        public static X509ChainStatusFlags? BuildChain(X509Certificate2 cert)
        {
            List<Tuple<string, string>> signers;
            return BuildChainWithSignerList(cert, out signers);
        }

        /// <summary>
        /// As BuildChain, with the name and thumbprint of each certificate of the chain, signer first.
        /// </summary>
        public static X509ChainStatusFlags? BuildChainWithSignerList(X509Certificate2 cert, out List<Tuple<string, string>> signers)
        {
            signers = new List<Tuple<string, string>>();
            if (cert == null)
            {
                return null;
            }
            try
            {
                using (X509Chain chain = CreateChain())
                {
                    chain.Build(cert);
                    X509ChainStatusFlags flags = X509ChainStatusFlags.NoError;
                    foreach (X509ChainStatus status in chain.ChainStatus)
                    {
                        flags |= status.Status;
                    }
                    foreach (X509ChainElement element in chain.ChainElements)
                    {
                        signers.Add(Tuple.Create(element.Certificate.GetNameInfo(X509NameType.SimpleName, false), element.Certificate.GetCertHashString()));
                    }
                    return flags;
                }
            }
            catch (Exception ex)
            {
                CallbackLogManager.Instance.Error(_source, "Failed to build the certificate chain", ex);
                return null;
            }
        }

        /// <summary>
        /// True when the chain has no status flag besides the allowed ones.
        /// </summary>
        public static bool ValidateByIgnoringFlags(X509ChainStatusFlags flags, X509ChainStatusFlags allowedFlags)
        {
            return (flags & ~allowedFlags) == X509ChainStatusFlags.NoError;
        }

        /// <summary>
        /// True when the chain has none of the unwanted status flags.
        /// </summary>
        public static bool ValidateByCheckingFlags(X509ChainStatusFlags flags, X509ChainStatusFlags unwantedFlags)
        {
            return (flags & unwantedFlags) == X509ChainStatusFlags.NoError;
        }

        /// <summary>
        /// Whether the file's embedded Authenticode signature is intact and trusted.
        /// </summary>
        public static WinVerifyTrustResult VerifyEmbeddedSignature(string file)
        {
            if (EnvironmentHelper.IsUnix)
            {
                var authenticode = new Mono.Security.Authenticode.AuthenticodeDeformatter(file);
                if (authenticode.SigningCertificate == null)
                {
                    return WinVerifyTrustResult.FileNotSigned;
                }
                return authenticode.IsTrusted() ? WinVerifyTrustResult.Success : WinVerifyTrustResult.SubjectNotTrusted;
            }

            Wintrust.WINTRUST_DATA data = Wintrust.InitWintrustDataStructFromFile(Wintrust.InitWintrustFileInfoStruct(file));
            IntPtr action = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(Guid)));
            IntPtr dataPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(data));
            try
            {
                Marshal.StructureToPtr(new Guid(Wintrust.WINTRUST_ACTION_GENERIC_VERIFY_V2), action, false);
                Marshal.StructureToPtr(data, dataPtr, false);
                uint result = Wintrust.WinVerifyTrust(IntPtr.Zero, action, dataPtr);
                data = (Wintrust.WINTRUST_DATA)Marshal.PtrToStructure(dataPtr, typeof(Wintrust.WINTRUST_DATA));
                return (WinVerifyTrustResult)result;
            }
            finally
            {
                Wintrust.DestroyWintrustDataStruct(data);
                Marshal.FreeCoTaskMem(dataPtr);
                Marshal.FreeCoTaskMem(action);
            }
        }

        private static X509Chain CreateChain()
        {
            var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain;
        }
    }
}
