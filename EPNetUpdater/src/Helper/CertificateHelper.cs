/*
 * Checks that a file is signed by a certificate whose subject name starts with one fixed vendor
 * common name and whose built chain passes a flag check against a set of unwanted chain statuses.
 */
#region Imports

using ValteTra.Helper.Log;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using ValteTra.Helper;

#endregion

namespace EPNetUpdater.Helper
{
	public class CertificateHelper
	{
		private static Type _source = typeof(ProcessHelper);

		/// <summary>
		/// Returns false on a missing certificate, a wrong subject prefix, or when
		/// ValidateByCheckingFlags rejects the chain status; only the first two failures are logged
		/// here.
		/// </summary>
		public static bool IsSignedByCP(string path)
		{
			var cert = ValteTra.Helper.CertificateHelper.GetCertificate(path);
			if(cert == null)
			{
				CallbackLogManager.Instance.ErrorFormat(_source, "Failed to get cartificate from {0}", path);
				return false;
			}
			// Prefix match on the whole distinguished name, so the CN must come first and carry
			// the full vendor text, compared case-sensitively.
			if (!cert.SubjectName.Name.StartsWith("CN=Check Point Software Technologies Ltd."))
			{
				CallbackLogManager.Instance.ErrorFormat(_source, "Wrong certificate subject name {0}", cert.SubjectName.Name);
				return false;
			}
			var ret = ValteTra.Helper.CertificateHelper.BuildChain(cert);
			CallbackLogManager.Instance.DebugFormat(_source, "Certificate attributes after buildChain {0}", ret.Value);
			// this bad flags should not be found
			var badFlags = X509ChainStatusFlags.NotTimeValid
				| X509ChainStatusFlags.NotSignatureValid
				| X509ChainStatusFlags.Revoked
				| X509ChainStatusFlags.UntrustedRoot
				| X509ChainStatusFlags.PartialChain
				| X509ChainStatusFlags.CtlNotTimeValid
				| X509ChainStatusFlags.CtlNotSignatureValid
				| X509ChainStatusFlags.CtlNotValidForUsage;
			CallbackLogManager.Instance.DebugFormat(_source, "Certificate attributes unwanted {0}", badFlags);

			if (!ValteTra.Helper.CertificateHelper.ValidateByCheckingFlags(ret.Value, badFlags))
			{
				return false;
			}

			return true;
		}
	}
}
