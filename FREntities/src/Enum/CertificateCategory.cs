/*
 * Five certificate verdicts, each with a display string such as "Bad root" for BadRoot.
 */
using ValteTra.Attribute;

namespace FR.Entities.Enum
{
    public enum CertificateCategory
    {
        [String("Unknown")]
        Unknown = 0,
        [String("Bad")]
        Bad = 1,
        [String("Bad root")]
        BadRoot = 2,
        [String("Good")]
        Good = 3,
        [String("Good root")]
        GoodRoot = 4
    }
}
