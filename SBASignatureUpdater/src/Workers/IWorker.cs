/*
 * Contract for each unit of work that `Engine` runs in sequence.
 */
namespace SBASignatureUpdater.Workers
{
    interface IWorker
    {
        void Run();
    }
}
