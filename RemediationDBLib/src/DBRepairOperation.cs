/*
 * Lists three database repair choices, with fixed values zero through two.
 */
namespace RemediationDBLib
{
    public enum DBRepairOperation
    {
        None = 0,
        Recreate = 1, 
        CannotHandle = 2
    }
}
