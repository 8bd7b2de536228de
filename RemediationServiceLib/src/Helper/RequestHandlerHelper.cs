using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using QuarantineOperationsLib;
using RemediationCommon.Entities;
using RemediationCommon.Helper;
using RemediationDBLib;
using ValteTra.Helper;

namespace RemediationServiceLib.Helper
{
    internal static class RequestHandlerHelper
    {
        /// <summary>
        /// The path of the file that the quarantine request with this id took.
        /// </summary>
        public static string GetOriginalFilePath(RemediationDB db, long quarantineId)
        {
            return GetQuarantineRequest(quarantineId).GetOriginalFilePath();
        }

        public static bool GetIsFileStream(RemediationDB db, long quarantineId)
        {
            return GetQuarantineRequest(quarantineId).IsFileStream;
        }

        private static QuarantineRequest GetQuarantineRequest(long quarantineId)
        {
            var request = new QuarantineRequest();
            request.GetRequestById(quarantineId);
            return request;
        }

        /// <summary>
        /// Terminates the processes; with a creation time (Unix milliseconds, UTC) only those that
        /// started then, to the second, as Mono reads start times to a few milliseconds. False when
        /// no process is left to terminate.
        /// </summary>
        public static bool TerminateProcessHelper(IEnumerable<Process> processes, bool ignoreReputation, ref HashDetails hashDetails, long creationTime = 0)
        {
            var targets = processes.Where(p => creationTime == 0 || Math.Abs(p.StartTime.ToUnixTimeInMilliseconds(isUtc: true) - creationTime) < 1000).ToList();
            if (targets.Count == 0)
            {
                return false;
            }

            foreach (var process in targets)
            {
                if (!QuarantineOperations.TerminateProcess(process, ignoreReputation, ref hashDetails))
                {
                    throw new ProcessTerminationFailureException(string.Format("Failed to terminate the process {0}", process.Id));
                }
            }
            return true;
        }
    }
}
