/*
 * Result of a WAL run: NotRun is zero, followed in order by success, up-to-date, download and
 * verification outcomes.
 */
namespace EPNetUpdater.WAL
{
    public enum WalReturnStatus
    {
        NotRun = 0,
        Success,
        UpToDate,
        UpdateRequired,
        NothingToDownload,
        Failure,
        DirectoryCreationFailure,
        DefinitionNotVerified,
        ContentNotVerified
    }
}
