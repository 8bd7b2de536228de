/*
 * Maps parsed task descriptions to runnable ITask objects. File-system entries are split by
 * runtime type into file or directory tasks, and registry entries have their own overload. In each
 * case the TaskAction picks the concrete class. Any combination not listed yields null, so callers
 * must check the result before running it.
 */
using EPNetUpdater.Entities.Task.Dir;
using EPNetUpdater.Entities.Task.Registry;

namespace EPNetUpdater.Entities.Task.Files
{
   public static class TaskFactory
    {

        public static ITask CreateTask(FileSystemTask taskXML)
        {
            // FileTaskXML is tested before DirTaskXML, and any other FileSystemTask subtype
            // returns null.
            if (taskXML is FileTaskXML)
                return CreateFileTask((FileTaskXML) taskXML);
            else if (taskXML is DirTaskXML)
                return CreateDirTask((DirTaskXML) taskXML);
            else
                return null;
        }

        private static ITask CreateFileTask(FileTaskXML taskXML)
        {
            // Replace has no case here and falls to default, so a FileTaskXML with Replace gives
            // null.
            switch (taskXML.TaskAction)
            {
                case TaskActionXml.Update:
                    return new UpdateFileTask(taskXML);
                case TaskActionXml.Add:
                    return new AddFileTask(taskXML);
                case TaskActionXml.Delete:
                    return new DeleteFileTask(taskXML);
                default:
                    return null;
            }

        }

        private static ITask CreateDirTask(DirTaskXML taskXML)
        {
            // Folders support Delete and Replace; Add (a reset bringing back a deleted folder)
            // copies the folder as Replace does, and Update returns null.
            switch (taskXML.TaskAction)
            {
                case TaskActionXml.Delete:
                    return new DeleteDirTask(taskXML);
                case TaskActionXml.Add:
                case TaskActionXml.Replace:
                    return new ReplaceDirTask(taskXML);
                default:
                    return null;
            }
        }

	    public static ITask CreateTask(RegistryTaskXml taskXML)
	    {
		    // Registry tasks use the same three actions as files; for example, a RegistryTaskXml
		    // with Replace reaches default and returns null.
		    switch (taskXML.TaskAction)
		    {
				
			    case TaskActionXml.Update:
				    return new UpdateRegistryTask(taskXML);
			    case TaskActionXml.Add:
				    return new AddRegistryTask(taskXML);
			    case TaskActionXml.Delete:
				    return new DeleteRegistryTask(taskXML);
			    default:
				    return null;
		    }
	    }
    }
}
