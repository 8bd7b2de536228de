/*
 * Lists the names of process dependencies, taken from every task of every archive in an update,
 * for which GetProcessByPath finds at least one running process. Evaluation is lazy, so processes
 * are checked only as the caller enumerates, and a name listed under several tasks is yielded once
 * per listing.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Linq;
using EPNetUpdater.Entities;
using ValteTra.Helper.Log;

#endregion

namespace EPNetUpdater.Helper
{
    public static class ProcessHelper
    {
        private static Type _source = typeof(ProcessHelper);

        public static IEnumerable<string> GetRunningProcesses(UpdateXml update)
        {
            foreach (ProcessXml processXml in
                from arch in
                    update.Archives
                from file in arch.Tasks
                from processXml in file.ProcessDependencies
                where
                    ValteTra.Helper.ProcessHelper.GetProcessByPath(processXml.Name).Count() != 0
                select processXml)
            {
                yield return processXml.Name;
            }
        }
        
    }
}
