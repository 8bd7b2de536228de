/*
 * Runs the built EPNetUpdater as a child process against a world private to each test: a copied
 * registry, ProgramData and ProgramFiles folders under _root, a Python update server on port 8734,
 * and the epwd script. The constructor builds that world, and Dispose kills the processes and
 * deletes _root. Most tests publish one or more update definitions with Publish, then call Run and
 * check the target files, registry values and the updater log. Program is the one place that
 * points a child's registry, ProgramData and ProgramFiles at this test's folders, so both Run and
 * the SBASignatureUpdater test go through it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using ValteTra.Helper;
using Xunit;

namespace Tests
{
    /// <summary>
    /// EPNetUpdater (012) run as the README starts it (mono EPNetUpdater.exe from its build folder), with the update
    /// stand-in (stubs/update-server.py) serving this test's files for the SBA product at a version of its own, the EPWD
    /// stand-in running, and its own registry copy and ProgramData.
    /// </summary>
    public class EPNetUpdaterTests : IDisposable
    {
        /// <summary>
        /// The test output folder is three levels below the repository root; the stubs and the
        /// other projects' bin/Debug folders are found from here.
        /// </summary>
        private static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));
        /// <summary>
        /// The key where the updater leaves Status, UpdateVersion and ProductVersion, given in the
        /// lowercase folder form that RegistryFile maps to values.xml.
        /// </summary>
        private const string UpdaterKey = "weldevel/endpoint security/tpcommon/updater";
        private readonly string _root = Path.Combine(Path.GetTempPath(), "fr-upd-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The release name written into the registry copy and used as the server folder name under
        /// files/SBA; tests expect it back as ProductVersion and as the telemetry UpdaterTag.
        /// </summary>
        private readonly string _version = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly Process _server, _epwd;
        /// <summary>
        /// Set only by the test that leaves an updater running, so that Dispose kills it.
        /// </summary>
        private Process _updater;

        public EPNetUpdaterTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "target"));
            // Each test writes into its own copy of the registry tree; Program hands this copy to
            // the children through MONO_REGISTRY_PATH.
            DirectoryHelper.CopyAll(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"), Path.Combine(_root, "reg"), false);
            // Replaces that key's values with ReleaseName alone, set to this test's version.
            File.WriteAllText(RegistryFile("weldevel/endpoint security"), "<values><value name=\"ReleaseName\" type=\"string\">" + _version + "</value></values>");
            // AssertAsBefore checks for exactly these two texts, and for a.txt being absent.
            File.WriteAllText(Target("b.txt"), "old b");
            File.WriteAllText(Target("c.txt"), "doomed");
            _server = Process.Start("python3", string.Format("\"{0}\" 8734 \"{1}\"", Path.Combine(Repo, "stubs", "update-server.py"), Path.Combine(_root, "files")));
            _epwd = Process.Start(Path.Combine(Repo, "stubs", "epwd.sh"), _root);
            ServiceFixture.WaitForListener(8734, 10, "The update server");
        }

        public void Dispose()
        {
            // Only processes that exist and still run are killed; WaitForExit lets them end before
            // _root, which they use, is deleted.
            foreach (var process in new[] { _updater, _epwd, _server }.Where(p => p != null && !p.HasExited))
            {
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(_root, true);
        }

        private string Target(string name) { return Path.Combine(_root, "target", name); }

        private string RegistryFile(string key) { return Path.Combine(_root, "reg", "LocalMachine", "software", "wow6432node", key, "values.xml"); }

        private string Log
        {
            get
            {
                string log = Path.Combine(_root, "pd", "CheckPoint", "Logs", "Updater.log");
                // An empty string when the updater has not logged yet, so Contains and
                // DoesNotContain checks and polling loops work before the file exists.
                return File.Exists(log) ? File.ReadAllText(log) : "";
            }
        }

        private string RegistryValue(string key, string name)
        {
            // Returns null when the key's file or the named value is missing; the element text is
            // returned whatever its type attribute, so an int value 1 reads as "1".
            var value = File.Exists(RegistryFile(key)) ? XDocument.Load(RegistryFile(key)).Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name) : null;
            return value == null ? null : value.Value;
        }

        /// <summary>
        /// Puts UpdateDefinition_N.cab (made with gcab) on the server, with payload.zip (a.txt, b.txt, kept/x.txt): add a.txt, update
        /// b.txt, delete c.txt, set a registry value, plus the extra tasks given.
        /// </summary>
        private void Publish(int n, string archiveSha1 = null, string extraTasks = "")
        {
            string folder = Path.Combine(_root, "files", "SBA", _version), zip = Path.Combine(folder, "payload.zip");
            Directory.CreateDirectory(folder);
            // The zip is built only on a test's first Publish, so definitions 9 and 10 share one
            // payload and one SHA1.
            if (!File.Exists(zip))
            {
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                {
                    foreach (var name in new[] { "a.txt", "b.txt", "kept/x.txt" })
                    {
                        using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                        {
                            // Each entry holds "new " plus the first letter of its path: a.txt
                            // gives "new a", b.txt gives "new b", and kept/x.txt gives "new k".
                            writer.Write("new " + name[0]);
                        }
                    }
                }
            }
            string xml = "UpdateDefinition_" + n + ".xml";
            // The XML goes to _root, and gcab runs there, so the cab stores the bare file name.
            // extraTasks land inside the archive's Tasks after the Delete task. The hash defaults
            // to the real SHA1 of the zip.
            File.WriteAllText(Path.Combine(_root, xml), string.Format(
                "<UpdateDefinition><Archives><Archive Name=\"payload.zip\" SHA1=\"{0}\"><Tasks>" +
                "<File SrcPath=\"a.txt\" DestPath=\"{1}\" TaskAction=\"Add\" /><File SrcPath=\"b.txt\" DestPath=\"{2}\" TaskAction=\"Update\" />" +
                "<File DestPath=\"{3}\" TaskAction=\"Delete\" />{4}</Tasks></Archive></Archives><Registries>" +
                "<Registry Key=\"WeldeVel\\Endpoint Security\\Sample\" Value=\"Setting\" Data=\"on\" TaskAction=\"Add\" /></Registries></UpdateDefinition>",
                archiveSha1 ?? HashHelper.ComputeSHA1(zip), Target("a.txt"), Target("b.txt"), Target("c.txt"), extraTasks));
            // The cab is written straight into the served folder as UpdateDefinition_N.cab; a
            // nonzero gcab exit code fails the test before the updater runs.
            var gcab = Process.Start(new ProcessStartInfo("gcab", string.Format("-c \"{0}\" {1}", Path.Combine(folder, Path.ChangeExtension(xml, ".cab")), xml)) { WorkingDirectory = _root, UseShellExecute = false });
            gcab.WaitForExit();
            Assert.Equal(0, gcab.ExitCode);
        }

        private ProcessStartInfo Program(string folder, string program, string arguments)
        {
            // The program path is relative to the working folder. Output is redirected so that Run
            // can return what was printed.
            var info = new ProcessStartInfo("mono", program + " " + arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            // Mono's path mapping lets the Windows-style paths the programs use resolve on this
            // file system.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_root, "reg");
            // Log reads the updater's log under this folder, and the installed-place test copies
            // the updater under the ProgramFiles folder.
            info.EnvironmentVariables["ProgramData"] = Path.Combine(_root, "pd");
            info.EnvironmentVariables["ProgramFiles"] = Path.Combine(_root, "pf");
            return info;
        }

        /// <summary>
        /// Runs the updater to its end and returns its exit code and what it printed.
        /// </summary>
        private Tuple<int, string> Run(string arguments)
        {
            using (var updater = Process.Start(Program(Path.Combine(Repo, "EPNetUpdater", "bin", "Debug"), "EPNetUpdater.exe", arguments)))
            {
                // Output is read to its end before waiting, so a full pipe cannot block the child
                // while the test waits for it; the wait is limited to two minutes.
                string output = updater.StandardOutput.ReadToEnd();
                Assert.True(updater.WaitForExit(120000), "the updater did not end");
                return Tuple.Create(updater.ExitCode, output);
            }
        }

        private void AssertUpdated()
        {
            Assert.Equal("new a", File.ReadAllText(Target("a.txt")));
            Assert.Equal("new b", File.ReadAllText(Target("b.txt")));
            Assert.False(File.Exists(Target("c.txt")));
            Assert.Equal("on", RegistryValue("weldevel/endpoint security/sample", "Setting"));
        }

        private void AssertAsBefore()
        {
            Assert.False(File.Exists(Target("a.txt")));
            Assert.Equal("old b", File.ReadAllText(Target("b.txt")));
            Assert.Equal("doomed", File.ReadAllText(Target("c.txt")));
            Assert.Null(RegistryValue("weldevel/endpoint security/sample", "Setting"));
        }

        [Fact]
        public void Update_AppliesTheDefinitionAndSavesTheStatus_ThenASecondRunIsUpToDate()
        {
            Publish(1);

            Assert.Equal(0, Run("-k KEY").Item1);

            AssertUpdated();
            Assert.Equal("Succeeded", RegistryValue(UpdaterKey, "Status"));
            Assert.Equal("1", RegistryValue(UpdaterKey, "UpdateVersion"));
            Assert.Equal(_version, RegistryValue(UpdaterKey, "ProductVersion"));
            // The second run must leave this change in place, which shows that an up-to-date run
            // reapplies nothing.
            File.WriteAllText(Target("b.txt"), "changed since");

            Assert.Equal(0, Run("-k KEY").Item1);

            Assert.Contains("Current version: 1 is up to date", Log);
            Assert.Equal("changed since", File.ReadAllText(Target("b.txt")));
        }

        [Fact]
        public void Definition10IsNewerThan9()
        {
            // Compared as text, "9" sorts after "10"; the test expects definition 10 to be taken,
            // so the numbers must be compared as numbers.
            Publish(9);
            Publish(10);

            Run("-k KEY");

            Assert.Equal("10", RegistryValue(UpdaterKey, "UpdateVersion"));
            Assert.Equal(0, Run("-k KEY").Item1);
            Assert.Contains("Current version: 10 is up to date", Log);
        }

        [Fact]
        public void Reset_PutsBackWhatTheUpdateChanged()
        {
            // kept/sub/z.txt is not in the payload's kept folder, so the reset must bring back
            // files that the Replace removed as well as those it overwrote.
            string kept = Path.Combine(Target("kept"), "x.txt"), keptSub = Path.Combine(Target("kept"), "sub", "z.txt"), gone = Path.Combine(Target("gone"), "y.txt");
            string forced = Target("k.txt"), otherB = Path.Combine(Target("other"), "b.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(keptSub));
            Directory.CreateDirectory(Target("gone"));
            Directory.CreateDirectory(Target("other"));
            File.WriteAllText(kept, "old x");
            File.WriteAllText(keptSub, "old z");
            File.WriteAllText(gone, "y");
            File.WriteAllText(forced, "old k");
            File.WriteAllText(otherB, "other old b");
            // Adds a folder Replace, a folder Delete, an Add with Force onto an existing file, and
            // an Update of a second b.txt elsewhere.
            Publish(1, null, string.Format("<Dir SrcPath=\"kept\" DestPath=\"{0}\" TaskAction=\"Replace\" /><Dir SrcPath=\"gone\" DestPath=\"{1}\" TaskAction=\"Delete\" />" +
                "<File SrcPath=\"a.txt\" DestPath=\"{2}\" TaskAction=\"Add\" Force=\"true\" /><File SrcPath=\"b.txt\" DestPath=\"{3}\" TaskAction=\"Update\" />",
                Target("kept"), Target("gone"), forced, otherB));
            Run("-k KEY");
            AssertUpdated();
            Assert.Equal("new k", File.ReadAllText(kept));
            Assert.False(Directory.Exists(Target("gone")));
            Assert.Equal("new a", File.ReadAllText(forced));
            Assert.Equal("new b", File.ReadAllText(otherB));

            // A reset run with an ignore list given through -x; it must undo every change and set
            // UpdateVersion back to "0".
            Assert.Equal(0, Run("-r -x IE,ATPS,CST,STA").Item1);

            AssertAsBefore();
            Assert.Equal("old x", File.ReadAllText(kept));
            Assert.Equal("old z", File.ReadAllText(keptSub));
            Assert.Equal("y", File.ReadAllText(gone));
            Assert.Equal("old k", File.ReadAllText(forced));
            Assert.Equal("other old b", File.ReadAllText(otherB));
            Assert.Equal("0", RegistryValue(UpdaterKey, "UpdateVersion"));
        }

        [Fact]
        public void Update_ANumericRegistryValueAlreadyThereDoesNotStopTheUpdate()
        {
            // An int-typed Setting of 1 already exists; the update still has to add the files and
            // record version 1, and the value stays "1".
            Directory.CreateDirectory(Path.GetDirectoryName(RegistryFile("weldevel/endpoint security/sample")));
            File.WriteAllText(RegistryFile("weldevel/endpoint security/sample"), "<values><value name=\"Setting\" type=\"int\">1</value></values>");
            Publish(1);

            Run("-k KEY");

            Assert.Equal("new a", File.ReadAllText(Target("a.txt")));
            Assert.Equal("1", RegistryValue("weldevel/endpoint security/sample", "Setting"));
            Assert.Equal("1", RegistryValue(UpdaterKey, "UpdateVersion"));
        }

        [Fact]
        public void Rollback_AProductLeftFailedIsRolledBackOnTheNextRun()
        {
            Publish(1);
            Run("-k KEY");
            // Rewrites the saved Status from Succeeded to Failed by plain text replacement in the
            // updater's values.xml.
            File.WriteAllText(RegistryFile(UpdaterKey), File.ReadAllText(RegistryFile(UpdaterKey)).Replace(">Succeeded<", ">Failed<"));

            Run("-k KEY");

            AssertAsBefore();
            Assert.Contains("<--- Finalizing ---> Rollback", Log);
            Assert.Equal("Succeeded", RegistryValue(UpdaterKey, "Status"));
        }

        [Fact]
        public void IgnoreList_SkipsTheListedProducts()
        {
            Publish(1);

            // The lowercase "sta" is still expected to skip Static Analysis, so matching ignores
            // case. The Browser Extension line shows the run went on for products not listed.
            Run("-k KEY -x SBA,sta");

            Assert.DoesNotContain("Starting update for product: SBA Core", Log);
            Assert.DoesNotContain("Starting update for product: Static Analysis", Log);
            Assert.Contains("Starting update for product: Browser Extension", Log);
            Assert.Equal("old b", File.ReadAllText(Target("b.txt")));
        }

        [Fact]
        public void Telemetry_TheReportReachesTheCollector()
        {
            string received = Path.Combine(_root, "telemetry.jsonl");
            // The collector writes what it receives to telemetry.jsonl; Dispose does not know this
            // process, so the finally block kills it.
            var collector = Process.Start("python3", string.Format("\"{0}\" 8733 \"{1}\"", Path.Combine(Repo, "stubs", "telemetry-collector.py"), received));
            try
            {
                ServiceFixture.WaitForListener(8733, 10, "The telemetry collector");
                Publish(1);

                Run("-k KEY -t");

                // The quotes are backslash-escaped because the report is expected as JSON text
                // held inside a string of the recorded line.
                Assert.Contains("\\\"IsTelemetryOn\\\":true", File.ReadAllText(received));
                Assert.Contains("\\\"UpdaterTag\\\":\\\"" + _version + "\\\"", File.ReadAllText(received));
            }
            finally
            {
                collector.Kill();
            }
        }

        [Fact]
        public void QuestionMark_PrintsTheHelp()
        {
            var result = Run("?");

            Assert.Contains("EPNetUpdater.exe -k [CertificateKey]", result.Item2);
            Assert.Contains("EPNetUpdater.exe ?", result.Item2);
        }

        [Fact]
        public void HarmlessMistakes_NoKeyOrABadArchiveHashChangeNothing()
        {
            Publish(1, archiveSha1: new string('0', 40));

            // Without -k the updater exits with 1. The following -k run shows that the bad archive
            // hash alone also leaves the targets and UpdateVersion untouched.
            Assert.Equal(1, Run("-t").Item1);
            Assert.Contains("Bad arguments", Log);

            Run("-k KEY");
            Assert.Contains("archive payload.zip not found in the cloud", Log);
            AssertAsBefore();
            Assert.Null(RegistryValue(UpdaterKey, "UpdateVersion"));
        }

        /// <summary>
        /// SBASignatureUpdater (014) started as the README says while the real updater runs from its installed place
        /// (%ProgramFiles%, which it records in the registry as UpdaterExecutePath). A folder task that can never succeed
        /// keeps the updater in its one-minute retry wait.
        /// </summary>
        [Fact]
        public void SBASignatureUpdater_ReportsTheRunningUpdateInProgress()
        {
            // Under the pf folder that Program gives the child as ProgramFiles.
            string installed = Path.Combine(_root, "pf", "WeldeVel", "Endpoint Security", "TPCommon", "Updater", "Updater");
            DirectoryHelper.CopyAll(Path.Combine(Repo, "EPNetUpdater", "bin", "Debug"), installed, false);
            Directory.CreateDirectory(Target("folder"));
            Publish(1, extraTasks: "<Dir SrcPath=\"folder\" DestPath=\"" + Target("folder") + "\" TaskAction=\"Replace\" />");
            // Not waited for; kept in _updater so that Dispose kills it.
            _updater = Process.Start(Program(installed, "EPNetUpdater.exe", "-k KEY"));
            // Up to 60 s for the first retry entry, so the update is in progress when
            // SBASignatureUpdater starts.
            ServiceFixture.WaitFor(() => Log.Contains("Run upgrade - 1/3"), 60);

            // Started through Program as well, so it sees the same registry copy and ProgramData
            // as the running updater.
            using (var sba = Process.Start(Program(Path.Combine(Repo, "SBASignatureUpdater", "bin", "Debug"), "SBASignatureUpdater.exe", "")))
            {
                string output = sba.StandardOutput.ReadToEnd();
                Assert.True(sba.WaitForExit(60000));
                Assert.Contains("SBA update is currently in progress. Please retry in several minutes.", output);
            }
        }
    }
}
