namespace EPNetUpdater.ServicesManager
{
    /// <summary>
    /// Why a service is stopped, sent to it as its custom stop command (the remediation service
    /// stops on 157, Constants.ServiceExitCommand).
    /// </summary>
    public enum StopReasonMajors
    {
        EM_MJR_UPDATES = Config.Constants.ServiceExitCommand
    }
}
