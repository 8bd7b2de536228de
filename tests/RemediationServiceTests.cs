/*
 * Drives the remediation service end to end through its RemediationProxy. Each test writes files
 * into a per-instance temporary folder and asks the service to quarantine, delete, restore, import
 * or terminate them. It then checks the status that comes back through the callback, what the
 * query methods report and what is left on disk. The proxy and the running service come from the
 * ServiceFixture shared by the "service" collection. The restart test stops that service, writes
 * to its database directly and replaces the fixture's proxy, so RestartLastOrderer runs the
 * "Restart_" tests after all others. All tests share one service database, so several checks use
 * Contains or ">= 1" rather than exact contents.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using RemediationProxyLib;
using RemediationServiceContractLib;
using ValteTra.Helper;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using System.Collections.Generic;

namespace Tests
{
    /// <summary>
    /// The remediation service's jobs, asked through the real proxy of a running service.
    /// </summary>
    [Collection("service")]
    [TestCaseOrderer("Tests.RestartLastOrderer", "Tests")]
    public class RemediationServiceTests
    {
        /// <summary>
        /// Shared with every test in the collection; its Notifications and Proxy outlive a single
        /// test instance.
        /// </summary>
        private readonly ServiceFixture _service;
        /// <summary>
        /// Not readonly: the restart test swaps in a fresh proxy and stores it here and on the
        /// fixture.
        /// </summary>
        private RemediationProxy _proxy;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder and file names
        /// such as "q.txt" do not clash between tests.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "fr-files-" + Guid.NewGuid().ToString("N"));

        public RemediationServiceTests(ServiceFixture service)
        {
            _service = service;
            _proxy = service.Proxy;
            // Created in the constructor so every helper and test can write into the folder at
            // once.
            Directory.CreateDirectory(_dir);
        }

        /// <summary>
        /// File.WriteAllText writes UTF-8 without a byte order mark, so for ASCII text the file
        /// size equals the string length; the Size checks below rely on this.
        /// </summary>
        private string MakeFile(string name, string text)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// The out value is what the tests inspect; for an unknown id it comes back null, which
        /// several tests assert.
        /// </summary>
        private Quarantine GetQuarantine(long id)
        {
            Quarantine quarantine;
            _proxy.GetQuarantineById(id, out quarantine);
            return quarantine;
        }

        /// <summary>
        /// Blocks until ServiceFixture.Run returns the RequestInfo delivered through the callback
        /// handed to RemediateFile.
        /// </summary>
        private RequestInfo Remediate(string path, RemediationType type, string incident = null)
        {
            return ServiceFixture.Run(cb => _proxy.RemediateFile(path, type, incident, true, null, cb));
        }

        [Fact]
        public void Subscribe_SubscribedClientIsToldOfRequestsWithoutTheirOwnCallback()
        {
            // The overload without a callback returns only the request id, so the outcome can be
            // seen only as a notification to the fixture's subscribed client.
            Assert.True(RemediationProxy.IsServiceAlive());
            // The path "none" is never created, which makes FileNotExist the expected final
            // status.
            long id = _proxy.RemediateFile(Path.Combine(_dir, "none"), RemediationType.Delete);

            // Waits with a limit of 10 for the broadcast; if it never comes the assertion below
            // fails with the collection's contents in its message.
            ServiceFixture.WaitFor(() => _service.Notifications.Any(n => n.RequestId == id && n.Status == RequestStatus.FileNotExist), 10);
            Assert.Contains(_service.Notifications, n => n.RequestId == id && n.Status == RequestStatus.FileNotExist);
        }

        [Fact]
        public void Quarantine_ThreeRequestsAtOnceOnANewProxyAllComplete()
        {
            // Not disposed: under Mono, closing a channel of the shared factory ends the process's notifications.
            var proxy = ServiceFixture.NewProxy();
            // The inner ToArray creates all three files before any task starts, so no request can
            // find its file missing. The outer ToArray starts all three requests together on a
            // proxy that has not been used before.
            var requests = Enumerable.Range(0, 3).Select(i => MakeFile("at-once" + i + ".txt", "at once " + i)).ToArray()
                .Select(path => System.Threading.Tasks.Task.Run(() => ServiceFixture.Run(cb => proxy.RemediateFile(path, RemediationType.Quarantine, null, true, null, cb)))).ToArray();

            // Reading Result blocks until each task's request has completed.
            Assert.All(requests, r => Assert.Equal(RequestStatus.Success, r.Result.Status));
            Assert.All(requests, r => Assert.NotNull(GetQuarantine(r.Result.QuarantineId)));
        }

        [Fact]
        public void Connect_SixteenMoreProxiesKeptOpenAreAllAnswered()
        {
            // With the fixture's two, more sessions than Mono's default throttle lets the service accept; kept as clients keep them.
            var proxies = new List<RemediationProxy>();
            // A proxy is added only after it has answered, so a failure names the first proxy
            // index that got no reply within 10 seconds.
            for (int i = 0; i < 16; i++)
            {
                var proxy = ServiceFixture.NewProxy();
                var answered = System.Threading.Tasks.Task.Run(() => { long[] ids; proxy.GetQuarantineList(out ids); });
                Assert.True(answered.Wait(TimeSpan.FromSeconds(10)), "proxy " + i + " got no answer");
                proxies.Add(proxy);
            }
            // Keeps the list, and so every proxy, reachable until the loop is done, so none is
            // collected and closed while later proxies connect.
            GC.KeepAlive(proxies);
        }

        [Fact]
        public void Quarantine_ArchivesTheFileEncryptedAndEveryQueryFindsIt()
        {
            // A fresh Guid makes the incident unique, so the lookup by incident must return
            // exactly this one request.
            string incident = Guid.NewGuid().ToString();
            string path = MakeFile("q.txt", "quarantine me please");
            RequestInfo info = Remediate(path, RemediationType.Quarantine, incident);

            Assert.Equal(RequestStatus.Success, info.Status);
            // Quarantine leaves the original file in place, unlike Delete below.
            Assert.True(File.Exists(path));
            Quarantine quarantine = GetQuarantine(info.QuarantineId);
            Assert.Equal(path, quarantine.OriginalPath);
            Assert.Equal(incident, quarantine.IncidentId);
            // "quarantine me please" is 20 ASCII bytes, hence a Size of 20.
            Assert.Equal((ulong)20, quarantine.Size);
            Assert.Null(quarantine.DeleteId);
            byte[] archive = File.ReadAllBytes(quarantine.ArchivePath);
            // Decoding the archive as ASCII and finding no plaintext shows that the content is
            // stored encrypted, not just zipped.
            Assert.DoesNotContain("quarantine me", Encoding.ASCII.GetString(archive));

            long[] ids;
            _proxy.GetQuarantineList(out ids);
            // The lists hold request ids: the quarantine entry is found under the same id the
            // request returned.
            Assert.Contains(info.RequestId, ids);
            _proxy.GetQuarantineListByIncidentId(incident, out ids);
            Assert.Equal(new[] { info.RequestId }, ids);
            _proxy.GetQuarantineListByPath(path, out ids);
            Assert.Contains(info.RequestId, ids);
            // StringToMD5 hashes the same text that was written, so it must match the hash the
            // service stored for the file.
            _proxy.GetQuarantineListByMD5("quarantine me please".StringToMD5(), out ids);
            Assert.Contains(info.RequestId, ids);
            _proxy.GetRequestsList(out ids);
            Assert.Contains(info.RequestId, ids);
            _proxy.GetListFromDBByIncidentIDClientIDAndType(incident, ClientIdentifier.UI, RequestType.Quarantine, out ids);
            Assert.Equal(new[] { info.RequestId }, ids);
            long count;
            _proxy.GetNumberOfNotDeletedQuarantineFiles(out count);
            // Other tests share the database, so only a lower bound holds.
            Assert.True(count >= 1);
            Request request;
            _proxy.GetRequestById(info.RequestId, out request);
            Assert.Equal(RequestType.Quarantine, request.Type);
            Assert.Equal(RequestStatus.Success, request.Status);
            Assert.Equal(ClientIdentifier.UI, request.ClientID);
        }

        [Fact]
        public void Notify_TellsTheRequestsReceivedAndCompletedTimes()
        {
            RequestInfo info = Remediate(MakeFile("timed.txt", "timed"), RemediationType.Quarantine);

            Assert.Equal(RequestStatus.Success, info.Status);
            Assert.NotNull(info.ReceivedTime);
            Assert.NotNull(info.CompletedTime);
            // Both timestamps are set, and the completed time falls from zero up to one minute
            // after the received time.
            Assert.InRange(info.CompletedTime.Value - info.ReceivedTime.Value, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void RemediateFile_AnInvalidPathIsRefusedToTheCaller()
        {
            // An empty path throws on the caller's thread, before any request is queued, so the
            // callback is never needed.
            Assert.Throws<ArgumentException>(() => _proxy.RemediateFile("", RemediationType.Delete, null, true, null, info => { }));
        }

        [Fact]
        public void Queries_OnIdsThatDoNotExistAnswerEmpty()
        {
            Request request;
            // 12345 is taken to be an unused id; every query reports absence as null or an empty
            // array rather than throwing.
            _proxy.GetRequestById(12345, out request);
            Assert.Null(request);
            Assert.Null(GetQuarantine(12345));
            TerminatedProcess[] processes;
            _proxy.GetTerminatedProcessesById(12345, out processes);
            Assert.Empty(processes);
            long[] ids;
            _proxy.GetQuarantineListByIncidentId("no such incident", out ids);
            Assert.Empty(ids);
        }

        [Fact]
        public void Delete_ArchivesTheFileAndDeletesIt()
        {
            string path = MakeFile("delete.txt", "to delete");
            RequestInfo info = Remediate(path, RemediationType.Delete);

            Assert.Equal(RequestStatus.Success, info.Status);
            // The original is gone, yet the archive below proves the content was saved before
            // deletion.
            Assert.False(File.Exists(path));
            Assert.True(File.Exists(GetQuarantine(info.QuarantineId).ArchivePath));
        }

        [Fact]
        public void RemediateFileStream_ArchivesTheContent()
        {
            // No file on disk is involved: the name and the bytes are sent, and "streamed bytes"
            // is 14 bytes long.
            RequestInfo info = ServiceFixture.Run(cb => _proxy.RemediateFileStream("stream.bin", Encoding.ASCII.GetBytes("streamed bytes"), "stream-incident", null, cb));

            Assert.Equal(RequestStatus.Success, info.Status);
            Quarantine quarantine = GetQuarantine(info.QuarantineId);
            Assert.Equal((ulong)14, quarantine.Size);
            Assert.True(File.Exists(quarantine.ArchivePath));
        }

        [Fact]
        public void RestoreAndDeleteById_PutTheFileBackAndRemoveTheArchive()
        {
            string path = MakeFile("r.txt", "restore me");
            // Delete removes the file, so the first restore with no flags finds the path free.
            long quarantineId = Remediate(path, RemediationType.Delete).QuarantineId;

            Assert.Equal(RequestStatus.Success, ServiceFixture.Run(cb => _proxy.RestoreFileFromQuarantine(quarantineId, FileRestoreFlags.None, cb)).Status);
            Assert.Equal("restore me", File.ReadAllText(path));

            // The restored file now exists, so a restore without OverwriteIfExists fails. After
            // the content is changed, the flag makes it succeed and brings back "restore me".
            Assert.Equal(RequestStatus.Failure, ServiceFixture.Run(cb => _proxy.RestoreFileFromQuarantine(quarantineId, FileRestoreFlags.None, cb)).Status);
            File.WriteAllText(path, "changed");
            Assert.Equal(RequestStatus.Success, ServiceFixture.Run(cb => _proxy.RestoreFileFromQuarantine(quarantineId, FileRestoreFlags.OverwriteIfExists, cb)).Status);
            Assert.Equal("restore me", File.ReadAllText(path));

            string other = Path.Combine(_dir, "elsewhere.txt");
            // DeleteQuarantinedFile makes this one request both the restore and the delete, so the
            // entry records its id in both DeleteId and RestoreId, and the archive is removed.
            RequestInfo moved = ServiceFixture.Run(cb => _proxy.RestoreFileFromQuarantineToPath(quarantineId, other, FileRestoreFlags.DeleteQuarantinedFile, cb));
            Assert.Equal(RequestStatus.Success, moved.Status);
            Assert.Equal("restore me", File.ReadAllText(other));
            Quarantine quarantine = GetQuarantine(quarantineId);
            Assert.Equal(moved.RequestId, quarantine.DeleteId);
            Assert.Equal(moved.RequestId, quarantine.RestoreId);
            Assert.False(File.Exists(quarantine.ArchivePath));

            long secondId = Remediate(MakeFile("d.txt", "drop me"), RemediationType.Quarantine).QuarantineId;
            // Deleting by id keeps the entry but stamps DeleteId and removes its archive, so
            // queries still find it afterwards.
            RequestInfo deleted = ServiceFixture.Run(cb => _proxy.DeleteQuarantinedFileById(secondId, cb));
            Assert.Equal(RequestStatus.Success, deleted.Status);
            Assert.Equal(deleted.RequestId, GetQuarantine(secondId).DeleteId);
            Assert.False(File.Exists(GetQuarantine(secondId).ArchivePath));
        }

        [Fact]
        public void DeleteAll_RemovesEveryArchive()
        {
            long id = Remediate(MakeFile("all.txt", "one of all"), RemediationType.Quarantine).QuarantineId;

            // Covers every entry in the shared database, including those left by other tests,
            // which is why the count must drop to exactly 0.
            Assert.Equal(RequestStatus.Success, ServiceFixture.Run(cb => _proxy.DeleteAllQuarantinedFiles(cb)).Status);

            long count;
            _proxy.GetNumberOfNotDeletedQuarantineFiles(out count);
            Assert.Equal(0, count);
            Assert.False(File.Exists(GetQuarantine(id).ArchivePath));
        }

        [Fact]
        public void Import_TakesAnArchiveIntoTheQuarantine()
        {
            string path = MakeFile("i.txt", "imported");
            Quarantine original = GetQuarantine(Remediate(path, RemediationType.Quarantine).QuarantineId);
            string archive = Path.Combine(_dir, "export.zip");
            // The archive is copied out before the delete below removes it, so the copy is the
            // only archive left to import.
            File.Copy(original.ArchivePath, archive);
            ServiceFixture.Run(cb => _proxy.DeleteQuarantinedFileById(original.Id, cb));

            // Unlike the other requests this call returns an id directly, without a callback.
            long id = _proxy.QuarantineImport(archive);

            Quarantine imported = GetQuarantine(id);
            Assert.Equal(original.Size, imported.Size);
            Assert.Equal(original.MD5, imported.MD5);
            Assert.True(File.Exists(imported.ArchivePath));
            // The imported entry's original path is expected to carry this machine's name, not the
            // path of the file it came from.
            Assert.Contains(Environment.MachineName, imported.OriginalPath);

            // Its archive is in the quarantine now: a second import fails and adds no entry.
            long again = _proxy.QuarantineImport(archive);
            Request request;
            _proxy.GetRequestById(again, out request);
            Assert.Equal(RequestStatus.Failure, request.Status);
            Assert.Null(GetQuarantine(again));
        }

        /// <summary>
        /// Runs inside the test process against the helper's shared instance, not through the
        /// service.
        /// </summary>
        [Fact]
        public void ExclusionList_AFolderThatDoesNotAvoidTerminationStopsOnlyTheDeletion()
        {
            var items = new[]
            {
                new RemediationCommon.EFRPolicyRemediationPolicyEntryExcludedItem { Value = @"C:\Tools", AvoidTerminateProcess = false },
                new RemediationCommon.EFRPolicyRemediationPolicyEntryExcludedItem { Value = @"C:\Kept", AvoidTerminateProcess = true }
            };
            var exclusions = RemediationCommon.Helper.ExclusionListHelper.Instance;
            exclusions.UpdateExclusionList(XMLHelper.XMLSerialize(new RemediationCommon.EFRPolicyRemediationPolicy
            {
                ExclusionList = new[] { new RemediationCommon.EFRPolicyRemediationPolicyEntry { ListType = RemediationCommon.EFRPolicyRemediationPolicyEntryListType.Folder, ExcludedItemList = items } }
            }));

            // C:\Tools has AvoidTerminateProcess false, so a file under it is spared deletion but
            // its processes may still be terminated. C:\Kept has it true, so termination is
            // excluded there.
            Assert.True(exclusions.IsDeleteFileExcluded(path: @"C:\Tools\a.exe"));
            Assert.False(exclusions.IsTerminateProcessExcluded(path: @"C:\Tools\a.exe"));
            Assert.True(exclusions.IsTerminateProcessExcluded(path: @"C:\Kept\a.exe"));
        }

        [Fact]
        public void ZipCrypto_AnArchiveWrittenOverALargerOneHoldsOnlyItsOwnEntries()
        {
            string archive = Path.Combine(_dir, "over.zip");
            // The first archive holds 100000 zero bytes, so the second write, with three bytes at
            // the same path, lands on a much longer existing file.
            RemediationCommon.Helper.ZipCryptoHelper.EncryptAndCompress(new MemoryStream(new byte[100000]), "old", "file_entry", "metadata_entry", archive, "abcdefgh");

            RemediationCommon.Helper.ZipCryptoHelper.EncryptAndCompress(new MemoryStream(Encoding.ASCII.GetBytes("new")), "new", "file_entry", "metadata_entry", archive, "abcdefgh");

            // Reading the metadata entry back as "new" shows the reader finds the second archive's
            // entries and nothing left from the first.
            Assert.Equal("new", RemediationCommon.Helper.ZipHelper.GetEntryString(archive, "metadata_entry"));
        }

        [Fact]
        public void TerminateProcess_ByPidWithAndWithoutCreationTime()
        {
            Process sleeper = Process.Start("sleep", "300");
            // The creation time is sent as Unix milliseconds in UTC, the form TerminateProcess
            // compares against.
            long creationTime = sleeper.StartTime.ToUnixTimeInMilliseconds(isUtc: true);

            // A creation time one minute (60000 ms) off makes the service treat the pid as no such
            // process, and the sleeper is left running.
            Assert.Equal(RequestStatus.ProcessNotExists, ServiceFixture.Run(cb => _proxy.TerminateProcess(sleeper.Id, creationTime + 60000, null, true, cb)).Status);
            Assert.False(sleeper.HasExited);

            RequestInfo info = ServiceFixture.Run(cb => _proxy.TerminateProcess(sleeper.Id, creationTime, "term-incident", true, cb));
            Assert.Equal(RequestStatus.Success, info.Status);
            Assert.True(sleeper.WaitForExit(5000));

            Process other = Process.Start("sleep", "300");
            // Passing 0 as the creation time terminates by pid alone.
            Assert.Equal(RequestStatus.Success, ServiceFixture.Run(cb => _proxy.TerminateProcess(other.Id, 0, null, true, cb)).Status);
            Assert.True(other.WaitForExit(5000));

            TerminatedProcess[] processes;
            _proxy.GetTerminatedProcessesById(info.RequestId, out processes);
            Assert.Equal(sleeper.Id, processes.Single().ProcessId);
            // GetCompleteRealPath resolves symbolic links, so the check holds on systems where
            // /bin links elsewhere.
            Assert.Equal(Mono.Unix.UnixPath.GetCompleteRealPath("/bin/sleep"), processes.Single().Path);
        }

        [Fact]
        public void TerminateProcess_ByPathEndsEveryProcessOfThatFile()
        {
            string copy = Path.Combine(_dir, "sleeper");
            File.Copy("/bin/sleep", copy);
            // ALLPERMS sets every permission bit, which makes the copied binary executable so
            // Process.Start can run it.
            Mono.Unix.Native.Syscall.chmod(copy, Mono.Unix.Native.FilePermissions.ALLPERMS);
            Process first = Process.Start(copy, "300");
            Process second = Process.Start(copy, "300");

            // Termination by path with 0 ends both instances started from the copy; the separate
            // copy keeps other sleep processes untouched.
            Assert.Equal(RequestStatus.Success, ServiceFixture.Run(cb => _proxy.TerminateProcess(copy, 0, null, true, null, cb)).Status);
            Assert.True(first.WaitForExit(5000) && second.WaitForExit(5000));
        }

        [Fact]
        public void Restart_KeepsWhatTheDatabaseHoldsAndResumesCutOffRequests()
        {
            long kept = Remediate(MakeFile("kept.txt", "kept"), RemediationType.Quarantine).QuarantineId;
            string cutOff = MakeFile("cut.txt", "cut off");
            // Takes the id after the kept entry for the cut-off request, so that id must still be
            // free in the database.
            long cutOffId = kept + 1;

            _service.Stop();
            // With the service stopped, the test opens the same data folder with its working and
            // corrupted-backup folders and writes rows as the service would.
            RemediationDBLib.RemediationDB.Initialize(_service.DataFolder, Path.Combine(_service.DataFolder, "Working"), Path.Combine(_service.DataFolder, "CorruptedBackup"));
            var db = new RemediationDBLib.RemediationDB();
            // Mono's WCF client leaves an ambient transaction on this thread, which SQLite would enlist in.
            System.Transactions.Transaction.Current = null;
            // Two rows make a request the service sees as unfinished: the request itself marked
            // InProgress and its QuarantineRequest holding the file path.
            db.AddRequest(new RemediationDBLib.Request { Id = cutOffId, Type = RequestType.Quarantine, Status = RequestStatus.InProgress, DateTime = DateTime.UtcNow, ClientID = ClientIdentifier.UI });
            db.AddRequest(new RemediationDBLib.QuarantineRequest { RequestId = cutOffId, FilePath = cutOff });
            _service.Start();
            // Waits until the fixture's client has subscribed again; the old proxy is dropped and
            // a new one stored in both places for later tests.
            _service.WaitForSubscription();
            _service.Proxy = _proxy = ServiceFixture.NewProxy();

            Assert.Equal(kept, GetQuarantine(kept).Id);
            Request request = null;
            // The service resumes the request once it listens: wait for it to finish.
            ServiceFixture.WaitFor(() =>
            {
                _proxy.GetRequestById(cutOffId, out request);
                // Polls until the resumed request leaves InProgress, with a limit of 10, then
                // checks the result.
                return request.Status != RequestStatus.InProgress;
            }, 10);
            Assert.Equal(RequestStatus.Success, request.Status);
            // Unlike a fresh quarantine, which leaves the file in place, the resumed request is
            // expected to leave nothing at the original path.
            Assert.False(File.Exists(cutOff));
            Assert.True(File.Exists(GetQuarantine(cutOffId).ArchivePath));
        }

        [Fact]
        public void Delete_RefusesAFileThatTheReputationServiceKnowsAsBenign()
        {
            string benign = MakeFile("empty.txt", "");
            // An empty file is used with a process from ReputationTests.StartServer on port 8732;
            // passing false in the fourth argument yields FalsePositive instead of a deletion.
            Process server = ReputationTests.StartServer(8732);
            try
            {
                Assert.Equal(RequestStatus.FalsePositive, ServiceFixture.Run(cb => _proxy.RemediateFile(benign, RemediationType.Delete, null, false, null, cb)).Status);
            }
            finally
            {
                // Killed in finally so the server stops even when the assertion fails.
                server.Kill();
            }
            Assert.True(File.Exists(benign));
        }

        [Fact]
        public void HarmlessMistakes_MissingProcessAndQuarantineAreReported()
        {
            // An unknown quarantine id reports FileNotExist, and a pid of int.MaxValue - 1, taken
            // to be unused, reports ProcessNotExists; neither reports Failure.
            Assert.Equal(RequestStatus.FileNotExist, ServiceFixture.Run(cb => _proxy.RestoreFileFromQuarantine(987654321, FileRestoreFlags.None, cb)).Status);
            Assert.Equal(RequestStatus.ProcessNotExists, ServiceFixture.Run(cb => _proxy.TerminateProcess(int.MaxValue - 1, 0, null, true, cb)).Status);
        }
    }

    /// <summary>
    /// Under Mono a killed service does not fault the client's callback channel, so the client never subscribes
    /// again: the restart runs after the tests that wait for notifications.
    /// </summary>
    public class RestartLastOrderer : ITestCaseOrderer
    {
        /// <summary>
        /// Sorts by a boolean key: false orders before true, so tests whose names start with
        /// "Restart_" come last.
        /// </summary>
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // OrderBy is a stable sort, so the remaining tests keep their relative order.
            return testCases.OrderBy(t => t.TestMethod.Method.Name.StartsWith("Restart_"));
        }
    }
}
