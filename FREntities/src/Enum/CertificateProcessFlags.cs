/*
 * Bit flags that describe the result of checking a file's certificate. Each flag carries a
 * readable Description and a String attribute with its name. The values are distinct powers of
 * two, from 0x0001 to 0x0100, so several results can be set in one value.
 */
using System;
using System.ComponentModel;
using ValteTra.Attribute;
using ValteTra.Helper;

namespace FR.Entities.Enum
{
    /// <summary>
    /// With [Flags], Verified | Expired gives 0x0014, and ToString shows it as "Verified, Expired".
    /// No member has the value zero.
    /// </summary>
    [Flags]
    public enum CertificateProcessFlags
    {
        [Description("file not found")]
        [StringAttribute("FileNotFound")]
        FileNotFound = 0x0001,
        [Description("did not find any certificate")]
        [StringAttribute("NotSigned")]
        NotSigned = 0x0002,
        [Description("the certificate is compliant with the certificate policies")]
        [StringAttribute("Verified")]
        Verified = 0x0004,
        [Description("the certificate is trusted according to Northwind")]
        [StringAttribute("Trusted")]
        Trusted = 0x0008,
        [Description("the certificate is expired")]
        [StringAttribute("Expired")]
        Expired = 0x0010,
        [Description("the certificate is revoked")]
        [StringAttribute("Revoked")]
        Revoked = 0x0020,
        [Description("the subject name was not found in the certificate local Data")]
        [StringAttribute("SubjectNameNotFoundLocalData")]
        SubjectNameNotFoundLocalData = 0x0040,
        [Description("the certificate subject name has been found in the certificate local Data")]
        [StringAttribute("SubjectNameFoundLocalData")]
        SubjectNameFoundLocalData = 0x0080,
        [Description("the thumbprint (sha1) has been found in the certificate local Data")]
        [StringAttribute("ThumbprintFoundLocalData")]
        ThumbprintFoundLocalData = 0x0100
    }
}
