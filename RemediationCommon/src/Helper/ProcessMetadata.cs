/*
 * An immutable record of one process's id, path and creation time, built and serialized to JSON by
 * TelemetryHelper.SetProcessInfo.
 */
using ValteTra.Entities;
using ValteTra.Helper;

namespace RemediationCommon.Helper
{
    public class ProcessMetadata
    {
        public int Pid { get; private set; }
        public string Path { get; private set; }
        public long CreationTime { get; private set; }

        public ProcessMetadata(int pid, string path, long creationTime)
        {
            Pid = pid;
            Path = path;
            CreationTime = creationTime;
        }
    }
}
