namespace RemediationServiceContractLib
{
    /// <summary>
    /// Holds the endpoint address that service host and clients must agree on; changing it breaks
    /// every client that still uses the old value.
    /// </summary>
    public static class RemediationServiceContrac
    {
        public static string RemediationPipeUri
        {
            get
            {
                return "net.pipe://localhost/fileremediationservice";
            }
        }
    }
}
