/*
 * Turns registry tasks into steps that TaskBase can run. Each subclass only picks what RunInternal
 * writes, and all of them share Write and the rollback. Write opens the 32-bit SOFTWARE key for
 * writing on every call. It then stores the text under Key and Value, or deletes the value when
 * given null. A failure is logged and returned as false, which TaskBase keeps so the step runs
 * again on the next Run or RollBack.
 */
using System;
using ValteTra.Helper;
using ValteTra.Helper.Log;

namespace EPNetUpdater.Entities.Task.Registry
{
    /// <summary>
    /// A registry task on HKLM\SOFTWARE (32-bit view). Data is written as text, the form
    /// XMLHelper.ShouldExecute reads it back in; rollback writes BackupData back, or deletes the
    /// value when there was none.
    /// </summary>
    public abstract class RegistryTask : TaskBase
    {
        private readonly Type _source = typeof(RegistryTask);
        protected readonly RegistryTaskXml _registry;

        protected RegistryTask(RegistryTaskXml registryTask)
        {
            _registry = registryTask;
        }

        protected bool Write(string data)
        {
            try
            {
                using (var software = RegistryHelper.OpenKey_Software_x86(true))
                {
                    // Null means delete. DeleteRegistryTask passes null, and so does a rollback
                    // whose BackupData is null because the value did not exist before.
                    if (data == null)
                        software.DeleteValueByPath(_registry.Key, _registry.Value);
                    else
                        software.SetValueByPath(_registry.Key, _registry.Value, data);
                }
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.ErrorFormat(_source, "An exception occurred during registry task, Key:{0} Value:{1}, {2}", _registry.Key, _registry.Value, e.ToString());
                return false;
            }
            return true;
        }

        protected override bool RollBackInternal()
        {
            // Every kind of task rolls back the same way, so undoing a delete also writes the old
            // BackupData back.
            return Write(_registry.BackupData);
        }
    }

    public class AddRegistryTask : RegistryTask
    {
        public AddRegistryTask(RegistryTaskXml registryTask) : base(registryTask) { }

        protected override bool RunInternal()
        {
            return Write(_registry.Data);
        }
    }

    /// <summary>
    /// Behaves exactly like an add: Data is written whether or not the value already exists.
    /// </summary>
    public class UpdateRegistryTask : AddRegistryTask
    {
        public UpdateRegistryTask(RegistryTaskXml registryTask) : base(registryTask) { }
    }

    public class DeleteRegistryTask : RegistryTask
    {
        public DeleteRegistryTask(RegistryTaskXml registryTask) : base(registryTask) { }

        protected override bool RunInternal()
        {
            return Write(null);
        }
    }
}
