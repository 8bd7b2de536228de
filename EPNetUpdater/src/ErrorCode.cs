/*
 * Process result codes: SUCCESS is zero and ERROR, implicitly, one.
 */
namespace EPNetUpdater
{
    public enum ErrorCode
    {
        SUCCESS = 0,
        ERROR
    }
}
