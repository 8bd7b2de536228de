namespace EPNetDAF
{
    /// <summary>
    /// BladesMask -> blade masks for launching EPTools with blade paramer
    /// e.g.
    ///    EPtools.exe -blade 0x00000040
    ///    EPtools.exe -blade 0x000020000
    ///    EPtools.exe -blade Doctor
    ///    EPtools.exe -blade WebCheck
    /// </summary>
    public enum BladeMask
    {
        //masks fixed by design, DO NOT UPDATE!!!
        TE = 1 << 17, //TE blade
    }
}
