namespace EPNetDAF
{
    // !!!  Do not update the file.
    // !!!  If any change is needed , you have to build and update CPN_Types.h
    public enum eRestrictionState
    {
        /// <summary>
        /// Values are fixed explicitly at 0 to 3 and must keep these numbers.
        /// </summary>
        eRestrictionState_Unrestricted = 0,
        eRestrictionState_Restricted = 1,
        eRestrictionState_Terminated = 2,
        eRestrictionState_Unknown = 3
    }
}
