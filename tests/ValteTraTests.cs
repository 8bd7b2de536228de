/*
 * Unit tests that pin down, through public calls only, path exclusion matching, a SQLite wrapper
 * that returns rows as text, XML and data-contract round trips, registry and pending-rename
 * handling, JSON merging, zipping of rotated logs, draining a chatty child process, session
 * naming, owner-less security descriptors, symbolic-link targets and query-string building. Tests
 * that touch disk or the registry work under a fresh GUID-named path or key so runs cannot
 * collide. The tests share no state and need no call order.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using EPNetAssemblyResolver;
using log4net.Core;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using ValteTra.Entities;
using ValteTra.Helper;
using ValteTra.Helper.FileSecurity;
using ValteTra.Helper.Log;
using Xunit;

namespace Tests
{
    public class ValteTraTests
    {
        /// <summary>
        /// Folder patterns match paths below them, ignoring case, but not a sibling that only
        /// shares a prefix (C:\ToolsX). File patterns must match the whole file name, so ba.exe
        /// fails. An extension may be given with or without its dot but must be the last one, and ?
        /// stands for one character.
        /// </summary>
        [Theory]
        [InlineData(@"C:\Tools", ExclusionType.Folder, @"C:\tools\sub\a.exe", true)]
        [InlineData(@"C:\Tools", ExclusionType.Folder, @"C:\ToolsX\a.exe", false)]
        [InlineData("a.exe", ExclusionType.File, @"D:\x\A.EXE", true)]
        [InlineData("a.exe", ExclusionType.File, @"D:\x\ba.exe", false)]
        [InlineData("exe", ExclusionType.FileExtension, @"C:\y\run.exe", true)]
        [InlineData(".exe", ExclusionType.FileExtension, @"C:\y\run.exe.txt", false)]
        [InlineData("a?c.txt", ExclusionType.File, @"C:\d\abc.txt", true)]
        public void Exclusion_MatchesPathsByItsType(string pattern, ExclusionType type, string path, bool matches)
        {
            Assert.Equal(matches, new Exclusion(pattern, type).Match(path).Success);
        }

        [Fact]
        public void Exclusion_KnowsAPatternThatMatchesEverything()
        {
            Assert.True(new Exclusion("*").MatchAll());
            // Ending in a wildcard is not enough: only a bare * counts as matching everything.
            Assert.False(new Exclusion(@"C:\*").MatchAll());
        }

        [Fact]
        public void SQLiteDB_WritesAndReadsRowsAsText()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            SQLiteDB.Create(path);
            using (var db = new SQLiteDB("Data Source=" + path))
            {
                db.Execute("CREATE TABLE t (name TEXT, flag BOOLEAN, ratio REAL, missing TEXT)");
                // The apostrophe in it's travels as a parameter value and needs no escaping; the
                // scalar result is ignored.
                db.ExecuteScalarSecure<object>("INSERT INTO t VALUES (@name, @flag, @ratio, NULL)",
                    new SqliteParameter("@name", "it's"), new SqliteParameter("@flag", true), new SqliteParameter("@ratio", 1.5));

                // Single also checks that exactly one row came back.
                NameValueCollection row = db.ExecuteReaderSecure("SELECT * FROM t WHERE name = @name", new SqliteParameter("@name", "it's")).Single();

                Assert.Equal("it's", row["name"]);
                // Every column is read back as a string: true as 1, the real as 1.5, and SQL NULL
                // as null rather than an empty string.
                Assert.Equal("1", row["flag"]);
                Assert.Equal("1.5", row["ratio"]);
                Assert.Null(row["missing"]);
                // COUNT(*) is asked for as long, since SQLite integers are 64-bit.
                Assert.Equal(1L, db.ExecuteScalar<long>("SELECT COUNT(*) FROM t"));
            }
        }

        /// <summary>
        /// The DataContract attributes let the data-contract serializer see both members; the
        /// public setters serve the XML serializer.
        /// </summary>
        [DataContract]
        public class Sample
        {
            [DataMember] public string Name { get; set; }
            [DataMember] public int[] Values { get; set; }
        }

        [Fact]
        public void XMLHelper_RoundTripsBothSerializers()
        {
            // The < in the name must be escaped on writing and restored on reading.
            var sample = new Sample { Name = "a<b", Values = new[] { 1, 2 } };

            string xml = XMLHelper.XMLSerialize(sample);
            Assert.StartsWith("<?xml", xml);
            Sample back = XMLHelper.XMLDeserializeObject<Sample>(xml);
            Assert.Equal(sample.Name, back.Name);
            Assert.Equal(sample.Values, back.Values);

            back = XMLHelper.DataContractDeserializeObject<Sample>(XMLHelper.DataContractSerialize(sample, false));
            Assert.Equal(sample.Name, back.Name);
            Assert.Equal(sample.Values, back.Values);
        }

        [Fact]
        public void RegistryHelper_ReadsTheShippedTreeAndWritesValues()
        {
            Assert.EndsWith(@"\TPCommon", Paths.TPCommonDirectory);

            // A new subkey per run means no value left by an earlier run can satisfy the read.
            string key = @"CheckPoint\Tests\" + Guid.NewGuid().ToString("N");
            Assert.True(RegistryHelper.TrySetValueSoftwareX86(key, "Count", 7));
            object value;
            Assert.True(RegistryHelper.TryGetValueSoftwareX86(key, "Count", out value));
            // The value comes back boxed as the int that was written.
            Assert.Equal(7, value);
            Assert.False(RegistryHelper.TryGetValueSoftwareX86(key, "Missing", out value));
        }

        [Fact]
        public void FileHelper_UnMarkKeepsTheOtherPendingRenamesWhole()
        {
            const string key = @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Session Manager";
            string dir = "/" + Guid.NewGuid().ToString("N");
            // The value holds source/target pairs: a.txt with an empty target, which deletes it at
            // reboot, then b.tmp to be renamed over b.txt, whose ! prefix allows replacing it.
            Registry.SetValue(key, "PendingFileRenameOperations", new[] { @"\??\" + dir + "/a.txt", "", @"\??\" + dir + "/b.tmp", @"!\??\" + dir + "/b.txt" }, RegistryValueKind.MultiString);

            FileHelper.UnMarkToDeleteAfterReboot(dir + "/a.txt");

            // Unmarking a.txt must drop both entries of its pair and keep the b pair intact and in
            // order.
            Assert.Equal(new[] { @"\??\" + dir + "/b.tmp", @"!\??\" + dir + "/b.txt" }, (string[])Registry.GetValue(key, "PendingFileRenameOperations", null));
        }

        [Fact]
        public void JsonHelper_MergeReplacesAnObjectWithAScalarOrAnArrayAndMergesObjects()
        {
            var left = JObject.Parse("{\"a\":{\"x\":1},\"b\":{\"y\":2},\"c\":{\"z\":1,\"w\":3}}");

            // Traced: a's object is replaced by 5, b's object by the array, and c is merged so z
            // becomes 2 while w stays 3.
            JsonHelper.Merge(left, JObject.Parse("{\"a\":5,\"b\":[1,2],\"c\":{\"z\":2}}"));

            Assert.Equal("{\"a\":5,\"b\":[1,2],\"c\":{\"z\":2,\"w\":3}}", left.ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void RollingZipFileAppender_ArchivesEveryRotatedLogBesideItUnderAFolderWithADot()
        {
            // The parent folder name contains a dot, yet archives are still expected to be named
            // after the log file itself.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".d", "logs");
            Directory.CreateDirectory(dir);
            // Twenty rotated logs, app.log.1 to app.log.20, exist before the appender starts.
            for (int i = 1; i <= 20; i++)
            {
                File.WriteAllText(Path.Combine(dir, "app.log." + i), "line " + i);
            }
            var appender = new RollingZipFileAppender { File = Path.Combine(dir, "app.log"), Layout = new log4net.Layout.PatternLayout("%message%newline") };
            appender.ActivateOptions();

            // Archives made in the same millisecond share a name: a log whose name is taken waits for the next append.
            Func<int> rotated = () => Directory.GetFiles(dir).Count(f => char.IsDigit(f[f.Length - 1]));
            // Only rotated logs end in a digit, so the loop stops once all are archived, with at
            // most 50 appends.
            for (int i = 0; i < 50 && rotated() > 0; i++)
            {
                appender.DoAppend(new LoggingEvent(typeof(ValteTraTests), null, "test", Level.Info, "message", null));
            }
            appender.Close();

            Assert.Equal(0, rotated());
            // Twenty archives for twenty logs shows no archive replaced another.
            Assert.Equal(20, Directory.GetFiles(dir, "app_*.zip").Length);
        }

        [Fact]
        public void ProcessHelper_RunProcessEndsForAChildWithMoreOutputThanThePipeHolds()
        {
            // seq writes over a megabyte, more than a pipe buffer usually holds, and the task lets
            // a blocked child fail the test on the timeout instead of hanging it.
            var run = Task.Run(() => ProcessHelper.RunProcess("seq", "1 200000"));

            Assert.True(run.Wait(60000), "the child did not end");
            Assert.Equal(0, run.Result);
        }

        [Fact]
        public void SessionInfo_TakesBracesInNames()
        {
            // Braces must come through literally both in the domain-qualified name and in
            // ToString.
            var session = new SessionInfo(1, "a{b}", "DOMAIN", true);

            Assert.Equal(@"DOMAIN\a{b}", session.UserDomainName);
            Assert.Contains(@"userDomainName=DOMAIN\a{b}", session.ToString());
        }

        [Fact]
        public void FileSecurityConverter_ReadsADescriptorWithoutAnOwner()
        {
            // G:BA names only a group and has no O: part, so both calls must report no owner.
            Assert.Null(FileSecurityConverter.ToFileSecurityInfo("G:BA").Owner);
            Assert.Null(FileSecurityConverter.GetOwnerFromSddl("G:BA"));
        }

        [Fact]
        public void ReparsePointHelper_GivesTheTargetOfALinkItself()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string target = Path.Combine(dir, "target.txt"), link = Path.Combine(dir, "link.txt");
            File.WriteAllText(target, "x");
            new Mono.Unix.UnixFileInfo(target).CreateSymbolicLink(link);

            // For a link the call must return the link's own target.
            Assert.Equal(target, ReparsePointHelper.GetTargetOrGetTargetInParentDirectories(link));
        }

        [Theory]
        [InlineData("http://h/a", "http://h/a?k=v")]
        [InlineData("http://h/api/", "http://h/api/?k=v")]
        [InlineData("http://h/a?x=1", "http://h/a?x=1&k=v")]
        public void HTTPHelper_AppendsParametersToTheQuery(string uri, string expected)
        {
            Assert.Equal(expected, new Uri(uri).AppendWithQuestionMark().AbsoluteUri + "k=v");
        }
    }
}
