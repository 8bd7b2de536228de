/*
 * Contract for a task that runs, rolls back and reports each outcome.
 */
namespace EPNetUpdater.Entities
{
    public interface ITask
    {
        bool IsRollbackSucceeded { get; }
        bool IsUpgradeSucceeded { get; }
        void Run();
        void RollBack();
    }
}
