/*
 * Telemetry codes in the block from 23000 to 23999. Members after the first count up by one, so
 * ReputationCrash is 23002.
 */
namespace FR.Entities.Telemetry
{
    public enum TelemetryTypes
    {
        //--------------- Telemetry type -------
        ReputationException = 23000,
        ReputationServerException,
        ReputationCrash,
        UpdatedCertificates,
        CertificateError,

        //--------------- telemetry number limit
        LastSavedNumber = 23999
    }
}
