namespace EPNetUpdater.Entities
{
    using System.Collections.Generic;
    using System.Linq;
    using EPNetUpdater.Entities.Task.Files;

    /// <summary>
    /// Runs or rolls back a task once; a step that already succeeded is not run again when the
    /// engine retries the whole list.
    /// </summary>
    public abstract class TaskBase : ITask
    {
        public bool IsRollbackSucceeded { get; private set; }
        public bool IsUpgradeSucceeded { get; private set; }

        public void Run()
        {
            if (!IsUpgradeSucceeded)
                IsUpgradeSucceeded = RunInternal();
        }

        public void RollBack()
        {
            if (!IsRollbackSucceeded)
                IsRollbackSucceeded = RollBackInternal();
        }

        protected abstract bool RunInternal();
        protected abstract bool RollBackInternal();
    }

    /// <summary>
    /// The tasks of one update definition: the archives' file and folder tasks in order, then the
    /// registry tasks. Rollback undoes them in reverse order.
    /// </summary>
    public class UpdaterTasks
    {
        public List<ITask> Tasks { get; private set; } = new List<ITask>();

        public void Clean()
        {
            Tasks.Clear();
        }

        public void Init(UpdateXml update)
        {
            Clean();
            Tasks.AddRange(update.Archives.SelectMany(archive => archive.Tasks).Select(TaskFactory.CreateTask)
                .Concat(update.Registries.Select(TaskFactory.CreateTask)).Where(task => task != null));
        }

        public void Run()
        {
            Tasks.ForEach(task => task.Run());
        }

        public void RollBack()
        {
            Enumerable.Reverse(Tasks).ToList().ForEach(task => task.RollBack());
        }
    }
}
