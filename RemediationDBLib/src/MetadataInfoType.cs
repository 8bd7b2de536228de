/*
 * Names metadata keys; DbVersion is 1, so no member equals zero.
 */
namespace RemediationCommon.Types
{
    public enum MetadataInfoType
    {
        DbVersion = 1
    }
}
