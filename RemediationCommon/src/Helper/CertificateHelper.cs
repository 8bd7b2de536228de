/*
 * Decides whether a file, by default the running process's own executable, carries an acceptable
 * code-signing certificate, unless a registry value switches the check off. The certificate's
 * simple name must equal one fixed publisher string, and its built chain must not carry any of
 * five rejected status flags. Each failure is logged and returns false.
 */
using ValteTra.Helper;
using ValteTra.Helper.Log;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace RemediationCommon.Helper
{
  public class CertificateHelper
  {
    static Type _source = typeof(CertificateHelper);

    public static bool IsSignedByCP(string path = null)
    {
      // Only the value's presence matters. Any non-null value under this key skips every check
      // below and returns true, whatever it holds.
      var skipSignatureCheckValue = ValteTra.Helper.RegistryHelper.GetValueByPath(ValteTra.Helper.RegistryHelper.OpenKey_Software_x86(false), "WeldeVel\\Endpoint Security\\Remediation", "SkipSignatureCheck");
      if (skipSignatureCheckValue == null)
      {
        if (path == null)
        {
          // With no path given, the file checked is the main module of the current process.
          path = Process.GetCurrentProcess().MainModule.FileName;
        }
        var cert = ValteTra.Helper.CertificateHelper.GetCertificate(path);
        if (cert == null)
        {
          CallbackLogManager.Instance.InfoFormat(_source, "Failed to get cartificate from {0}", path);
          return false;
        }

        // The string comparison is exact and case-sensitive, so a subject that differs only in
        // case or spacing is rejected.
        if (cert.GetNameInfo(X509NameType.SimpleName, false) != "WeldeVel Software Technologies Ltd.")
        {
          CallbackLogManager.Instance.InfoFormat(_source, "Wrong certificate subject name {0}", cert.SubjectName.Name);
          return false;
        }

        var attributes = ValteTra.Helper.CertificateHelper.BuildChain(cert);
        CallbackLogManager.Instance.DebugFormat(_source, "Certificate attributes after buildChain {0}", attributes.Value);

        // Only these five chain status bits are handed to the flag check as unwanted. Chain
        // problems outside this mask are not named here.
        var unwantedAttributes = X509ChainStatusFlags.NotSignatureValid |
                           X509ChainStatusFlags.UntrustedRoot |
                           X509ChainStatusFlags.PartialChain |
                           X509ChainStatusFlags.CtlNotSignatureValid |
                           X509ChainStatusFlags.CtlNotValidForUsage;
        CallbackLogManager.Instance.InfoFormat(_source, "Certificate attributes unwanted {0}", unwantedAttributes);

        if (!ValteTra.Helper.CertificateHelper.ValidateByCheckingFlags(attributes.Value, unwantedAttributes))
        {
          return false;
        }
        return true;
      }
      return true;
    }
  }
}
