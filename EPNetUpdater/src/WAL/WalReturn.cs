/*
 * Pairs a status with a message; the parameterless form starts at NotRun with a null message.
 */
namespace EPNetUpdater.WAL
{
    public class WalReturn
    {
        public WalReturnStatus Status;
        
        public string StatusMessage;

        public WalReturn(WalReturnStatus status, string statusMessage)
        {
            this.Status = status;
            this.StatusMessage = statusMessage;
        }

        public WalReturn()
        {
            this.Status = WalReturnStatus.NotRun;
            this.StatusMessage = null;
        }
    }
}
