using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RemediationManagerUI;
using RemediationProxyLib;
using RemediationServiceContractLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Management UI's (018) jobs, done through the controls of its real window (RemMgr) in this process, against the
    /// running service. One window serves the class's tests, as a user keeps one open.
    /// </summary>
    [Collection("service")]
    [TestCaseOrderer("Tests.RestartLastOrderer", "Tests")]
    public class ManagementUITests : IClassFixture<ManagementUITests.WindowFixture>, IDisposable
    {
        private readonly ServiceFixture _service;
        private readonly WindowFixture _fixture;
        private readonly Window _window;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "fr-ui-" + Guid.NewGuid().ToString("N"));

        public ManagementUITests(ServiceFixture service, WindowFixture fixture)
        {
            _service = service;
            _fixture = fixture;
            Directory.CreateDirectory(_dir);
            _window = fixture.Open(service, () => Remediate("loaded.txt", RemediationType.Quarantine));
            _window.Idle();
        }

        public void Dispose()
        {
            Window.Wait(_window.Click("btnClearFilters"));
            _window.CloseDialogs();
        }

        /// <summary>
        /// Opens the window once (a failure fails the other tests at once), with an entry in the quarantine; after the
        /// class's last test closes it and connects the fixture's proxy again.
        /// </summary>
        public sealed class WindowFixture : IDisposable
        {
            private ServiceFixture _service;
            private Lazy<Window> _window;
            public long[] LoadIds;

            public Window Open(ServiceFixture service, Action makeEntry)
            {
                _service = service;
                _window = _window ?? new Lazy<Window>(() =>
                {
                    // A fresh subscription: the fixture's ended if a test before restarted the service.
                    Resubscribe(service.Connect);
                    makeEntry();
                    service.Proxy.GetQuarantineList(out LoadIds);
                    Window window = null;
                    Resubscribe(() => window = new Window());
                    service.Proxy = ServiceFixture.NewProxy();
                    window.Fetched(0);
                    return window;
                });
                return _window.Value;
            }

            public void Dispose()
            {
                if (_window != null && _window.IsValueCreated)
                {
                    _window.Value.Dispose();
                    Resubscribe(_service.Connect);
                }
            }
        }

        /// <summary>
        /// Runs an Initialize of the proxy (the window's load, the fixture's Connect), then aborts the subscription it
        /// replaced, lest the service notify this process twice. The replaced factory's channels end with it.
        /// </summary>
        private static void Resubscribe(Action initialize)
        {
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            object replaced = typeof(RemediationProxy).GetField("callbackChannel_", Private).GetValue(null);
            initialize();
            ((ICommunicationObject)replaced.GetType().GetField("channel_", Private).GetValue(replaced))?.Abort();
        }

        private string MakeFile(string name, string text)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Remediates a new file (of content unique to the test) through the fixture's proxy, not the window.</summary>
        private Quarantine Remediate(string name, RemediationType type, string incident = null)
        {
            string path = MakeFile(name, name + _dir);
            RequestInfo info = ServiceFixture.Run(cb => _service.Proxy.RemediateFile(path, type, incident, true, null, cb));
            Quarantine quarantine;
            _service.Proxy.GetQuarantineById(info.QuarantineId, out quarantine);
            return quarantine;
        }

        [Fact]
        public void Load_ListsTheQuarantineAndTheProgressReachesItsEnd()
        {
            _window.UntilStatus(string.Format("Fetching {0} / {0} 100%", _fixture.LoadIds.Length));
            Window.Until(0, () => _fixture.LoadIds.Select(id => id.ToString()).Except(_window.Rows().Select(r => r["Id"])).Count());
        }

        [Fact]
        public void Refresh_ShowsWhatTheServiceQuarantinedSinceTheLoad()
        {
            string path = Remediate("later.txt", RemediationType.Quarantine).OriginalPath;
            _window.Refresh();
            Assert.Equal("Quarantined", _window.Row(path)?["Status"]);
        }

        [Fact]
        public void BladeSelector_ListsOnlyTheChosenClientsEntries()
        {
            string path = Remediate("blade.txt", RemediationType.Quarantine).OriginalPath;
            Blade("Anti Bot");
            Assert.Empty(_window.Rows());
            Blade("Management UI");
            Assert.All(_window.Rows(), r => Assert.Equal("UI", r["ClientId"]));
            Assert.Equal("Quarantined", _window.Row(path)?["Status"]);
            Blade("All");
            Assert.Equal("Quarantined", _window.Row(path)?["Status"]);
        }

        private void Blade(string name)
        {
            var blades = _window.Control<ComboBox>("lstClients");
            _window.Fetch(() => _window.Post(() => { blades.SelectedIndex = blades.FindStringExact(name); }));
        }

        [Fact]
        public void Quarantine_TheFilesChosenInTheDialogWithTheIncidentTag()
        {
            string first = MakeFile("q1.txt", "one"), second = MakeFile("q2.txt", "two"), tag = Guid.NewGuid().ToString();
            _window.FileDialog("btnQuarantine", first + Environment.NewLine + second, tag, true);
            foreach (string path in new[] { first, second })
            {
                _window.UntilStatus("Done: " + path);
                Assert.Equal(tag, _window.UntilRow(path, "Quarantined")["IncidentId"]);
                Assert.True(File.Exists(path));
            }
        }

        [Fact]
        public void Delete_IgnoreReputationDecidesForAFileTheReputationServiceKnowsAsBenign()
        {
            string benign = MakeFile("benign.txt", "");
            Process server = ReputationTests.StartServer(8732);
            try
            {
                _window.FileDialog("btnDelete", benign, "", false);
                _window.UntilStatus("False Positive: " + benign);
                Assert.True(File.Exists(benign));
                _window.FileDialog("btnDelete", benign, "", true);
                _window.UntilRow(benign, "Quarantined");
                Assert.False(File.Exists(benign));
            }
            finally
            {
                server.Kill();
                server.WaitForExit();
            }
        }

        [Fact]
        public void Restore_TheSelectedRowToItsOriginalPlaceOrToAChosenFolder()
        {
            string back = Remediate("back.txt", RemediationType.Delete).OriginalPath, moved = Remediate("moved.txt", RemediationType.Delete).OriginalPath;
            string folder = Directory.CreateDirectory(Path.Combine(_dir, "chosen")).FullName;
            _window.Refresh();

            Restore(back, null, "btnRestore");
            _window.UntilRow(back, "Restored");
            Assert.Equal("back.txt" + _dir, File.ReadAllText(back));

            Restore(moved, folder, "btnRestore");
            _window.UntilRow(moved, "Restored");
            Assert.Equal("moved.txt" + _dir, File.ReadAllText(Path.Combine(folder, "moved.txt")));
            Assert.False(File.Exists(moved));
        }

        /// <summary>Selects the file's row, clicks the button or menu item, and confirms the restore dialog it opens.</summary>
        private void Restore(string path, string folder, string click)
        {
            _window.Select(path);
            Task<object> clicked = _window.Click(click);
            _window.RestoreTo(folder);
            Window.Wait(clicked);
        }

        [Fact]
        public void PermanentlyDelete_RemovesTheSelectedRowsArchives()
        {
            Quarantine first = Remediate("p1.txt", RemediationType.Quarantine), second = Remediate("p2.txt", RemediationType.Quarantine);
            _window.Refresh();
            _window.Select(first.OriginalPath, second.OriginalPath);
            Window.Wait(_window.Click("btnPermDelete"));
            foreach (Quarantine q in new[] { first, second })
            {
                _window.UntilRow(q.OriginalPath, "Deleted");
                Assert.False(File.Exists(q.ArchivePath));
            }
        }

        [Fact]
        public void Import_TakesAQuarantineArchiveIntoTheList()
        {
            Quarantine original = Remediate("exported.txt", RemediationType.Quarantine);
            string archive = Path.Combine(_dir, "export.zip");
            File.Copy(original.ArchivePath, archive);
            ServiceFixture.Run(cb => _service.Proxy.DeleteQuarantinedFileById(original.Id, cb));

            _window.FileDialog("btnImport", archive);

            _window.UntilStatus("Importing... 1/1 (export.zip)");
            string md5 = BitConverter.ToString(original.MD5).Replace("-", "");
            Window.Until(1, () => _window.Rows().Count(r => r["MD5"] == md5 && r["Status"] == "Quarantined" && r["OriginalPath"].Contains(Environment.MachineName)));
        }

        [Fact]
        public void Filters_ContainsEmptyAndHasValueTogetherListedAndCleared()
        {
            string tagged = Remediate("tagged.txt", RemediationType.Quarantine, "filter-tag").OriginalPath;
            string untagged = Remediate("untagged.txt", RemediationType.Quarantine).OriginalPath;
            _window.Refresh();

            _window.Filter("OriginalPath", "Contains", _dir);
            Window.Until(tagged + " " + untagged, Paths);
            _window.Filter("IncidentId", "HasValue");
            Window.Until(tagged, Paths);
            _window.Filter("IncidentId", "Empty");
            Window.Until(untagged, Paths);
            Assert.Equal("Active Filter:\r\n\r\nOriginalPath contains \"" + _dir + "\"\r\nIncidentId is empty\r\n", ActiveFilters());

            Window.Wait(_window.Click("btnClearFilters"));
            Window.Until(true, () => _window.Rows().Count > 2);
        }

        [Fact]
        public void Filters_OnTheDateTimeColumnMatchTheShownText()
        {
            string path = Remediate("dated.txt", RemediationType.Quarantine).OriginalPath;
            _window.Refresh();

            _window.Filter("DateTime", "Contains", _window.Row(path)["DateTime"]);
            Window.Until(true, () => _window.Row(path) != null);
            _window.Filter("DateTime", "Empty");
            Window.Until(0, () => _window.Rows().Count);
        }

        [Fact]
        public void Filters_ContainsWithAnEmptyValueRemovesTheColumnsFilter()
        {
            _window.Filter("OriginalPath", "Contains", _dir);
            Window.Until(0, () => _window.Rows().Count);
            _window.Filter("OriginalPath", "Contains", "");
            Window.Until(true, () => _window.Rows().Count > 0);
            Assert.Equal("Active Filter:\r\n\r\n", ActiveFilters());
        }

        private string Paths() => string.Join(" ", _window.Rows().Select(r => r["OriginalPath"]).OrderBy(p => p, StringComparer.Ordinal));

        /// <summary>The message that a middle click on a column header shows.</summary>
        private string ActiveFilters()
        {
            Task<object> click = _window.Header("Size", MouseButtons.Middle);
            string text = _window.Answer(DialogResult.OK);
            Window.Wait(click);
            return text;
        }

        [Fact]
        public void ContextMenu_CopiesRestoresAndDeletesPermanentlyTheSelectedRow()
        {
            Quarantine restored = Remediate("menu1.txt", RemediationType.Delete), deleted = Remediate("menu2.txt", RemediationType.Quarantine);
            _window.Refresh();
            _window.Select(restored.OriginalPath);

            Task<object> click = _window.Click("copyToolStripMenuItem");
            Assert.Equal("Data copied to the Clipboard", _window.Answer(DialogResult.OK));
            Window.Wait(click);
            Assert.StartsWith(string.Format("[Id] = \"{0}\", [ClientId] = \"{1}\", [OriginalPath] = \"{2}\", [Status] = \"Quarantined\"",
                restored.Id, ClientIdentifier.UI, restored.OriginalPath), _window.On(() => Clipboard.GetText()));

            Restore(restored.OriginalPath, null, "restoreToolStripMenuItem");
            _window.UntilRow(restored.OriginalPath, "Restored");
            Assert.True(File.Exists(restored.OriginalPath));

            _window.Select(deleted.OriginalPath);
            Window.Wait(_window.Click("deletePermanentlyToolStripMenuItem"));
            _window.UntilRow(deleted.OriginalPath, "Deleted");
        }

        [Fact]
        public void StatusBar_ShowsEachNotification()
        {
            string missing = Path.Combine(_dir, "missing.txt");
            _window.FileDialog("btnDelete", missing, "", true);
            _window.UntilStatus("File not found: " + missing);

            // A restore into a "folder" that is a file fails, and the window offers to restore into another folder.
            string path = Remediate("failing.txt", RemediationType.Delete).OriginalPath;
            _window.Refresh();
            Restore(path, MakeFile("not-a-folder", ""), "btnRestore");
            _window.UntilStatus("Failed: " + path);
            Assert.Equal("Failed to restore file '" + path + "'\nDo you want to restore the file in a specific folder?", _window.Answer(DialogResult.Yes));
            _window.RestoreTo(_dir);
            _window.UntilStatus("Done: " + path);
            _window.UntilRow(path, "Restored");
            Assert.True(File.Exists(path));
        }

        /// <summary>
        /// Holds the service (SIGSTOP) while the action runs, so that what the window sends meanwhile is answered after it.
        /// </summary>
        private void WithServiceHeld(Action action)
        {
            int pid = int.Parse(File.ReadAllText(Path.Combine(_service.Root, "service.lock")).Trim());
            Mono.Unix.Native.Syscall.kill(pid, Mono.Unix.Native.Signum.SIGSTOP);
            try
            {
                action();
            }
            finally
            {
                Mono.Unix.Native.Syscall.kill(pid, Mono.Unix.Native.Signum.SIGCONT);
            }
        }

        [Fact]
        public void StatusBar_ARefreshClickedWhileANotificationWaitsForTheWindowIsDone()
        {
            string missing = Path.Combine(_dir, "held.txt");
            Button refresh = _window.Control<Button>("btnRefresh");
            Task<object> busy = null;
            // The notification arrives while the window's thread sleeps, and waits for it; then the refresh is clicked.
            WithServiceHeld(() =>
            {
                _window.FileDialog("btnDelete", missing, "", true);
                busy = _window.Post(() => { Thread.Sleep(3000); refresh.PerformClick(); });
            });
            Window.Wait(busy);
            _window.UntilStatus("File not found: " + missing);
        }

        [Fact]
        public void Select_ASelectionChangedWhileTheListIsFetchedIsAnswered()
        {
            string path = Remediate("held-select.txt", RemediationType.Quarantine).OriginalPath;
            _window.Refresh();
            _window.Select(path);
            var grid = _window.Control<DataGridView>("grdQuarantineFiles");
            int mark = _window.Mark();
            Task<object> select = null;
            // The refresh's fetch waits for the held service for the id list when the selection changes.
            WithServiceHeld(() =>
            {
                Window.Wait(_window.Click("btnRefresh"));
                Thread.Sleep(1000);
                select = _window.Post(() => grid.ClearSelection());
                Thread.Sleep(1000);
            });
            Window.Wait(select);
            _window.Fetched(mark);
        }

        /// <summary>Kills the service, which ends every subscription: runs last (RestartLastOrderer).</summary>
        [Fact]
        public void Restart_WithTheServiceDownTheLoadShowsItsErrorAndARefreshAfterTheRestartListsAndNotificationsArrive()
        {
            bool up = false;
            _service.Stop();
            var down = new Window();
            try
            {
                down.UntilStatus("Fetching failed");
                Assert.Empty(down.Rows());
                _service.Start();
                up = true;
                int mark = down.Mark();
                Window.Wait(down.Click("btnRefresh"));
                down.Fetched(mark);
                Assert.Contains(down.Rows(), r => r["Id"] == _fixture.LoadIds[0].ToString());
                // Started while the service was down, the window subscribes once it is up: notifications reach it.
                Assert.True(ServiceFixture.WaitFor(RemediationProxy.IsServiceAlive, 30), "the window did not subscribe");
                string path = MakeFile("after-restart.txt", "after restart");
                down.FileDialog("btnQuarantine", path, "", true);
                down.UntilStatus("Done: " + path);
            }
            finally
            {
                down.Dispose();
                if (!up)
                    _service.Start();
                Resubscribe(_service.Connect);
            }
        }
    }

    /// <summary>
    /// The real RemMgr, run by Application.Run on a thread of its own. Tests touch it only through Post and On, which run
    /// code on that thread (or a dialog's), and every wait times out.
    /// </summary>
    public sealed class Window : IDisposable
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);
        private readonly List<string> _status = new List<string>();
        private readonly Thread _thread;
        public RemMgr Form { get; private set; }

        public Window()
        {
            var loaded = new ManualResetEventSlim();
            _thread = new Thread(() =>
            {
                Form = new RemMgr();
                // Each text the status bar shows, and with its percentage when that changes.
                ToolStripItemCollection items = Control<StatusStrip>("strpStatus").Items;
                ToolStripItem text = items["lblStatus"], pct = items["lblProgressPct"];
                text.TextChanged += (s, e) => { lock (_status) _status.Add(text.Text); };
                pct.TextChanged += (s, e) => { lock (_status) _status.Add(text.Text + " " + pct.Text); };
                Form.Load += (s, e) => loaded.Set();
                Application.Run(Form);
            }) { IsBackground = true };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            Assert.True(loaded.Wait(Timeout), "the window did not load");
        }

        public void Dispose()
        {
            Post(() => Form.Close());
            _thread.Join(Timeout);
        }

        public T Control<T>(string name, Control parent = null) where T : Control => (T)(parent ?? Form).Controls.Find(name, true).Single();

        /// <summary>Runs f on the thread of the window (or of the given dialog), without waiting.</summary>
        public Task<T> Post<T>(Func<T> f, Control on = null)
        {
            var task = new TaskCompletionSource<T>();
            (on ?? Form).BeginInvoke((MethodInvoker)(() =>
            {
                try { task.SetResult(f()); }
                catch (Exception e) { task.SetException(e); }
            }));
            return task.Task;
        }

        public Task<object> Post(Action action, Control on = null) => Post<object>(() => { action(); return null; }, on);

        public T On<T>(Func<T> f, Control on = null) => Wait(Post(f, on));

        public static T Wait<T>(Task<T> task)
        {
            Assert.True(task.Wait(Timeout), "the window did not answer");
            return task.Result;
        }

        /// <summary>Polls until actual() gives expected, also while it throws; after Timeout fails with the last value.</summary>
        public static void Until<T>(T expected, Func<T> actual)
        {
            T last = default(T);
            ServiceFixture.WaitFor(() =>
            {
                try { return Equals(last = actual(), expected); }
                catch (Exception) { return false; }
            }, Timeout.TotalSeconds);
            Assert.Equal(expected, last);
        }

        public int Mark()
        {
            lock (_status) return _status.Count;
        }

        /// <summary>Waits until the status bar has shown the text (after the mark); fails with all that it showed.</summary>
        public void UntilStatus(string text, int mark = 0)
        {
            Until(text, () => { lock (_status) return _status.Skip(mark).Contains(text) ? text : string.Join(" | ", _status); });
        }

        /// <summary>Waits until a fetch of the list that started after the mark has ended.</summary>
        public void Fetched(int mark)
        {
            Until(true, () =>
            {
                lock (_status)
                {
                    List<string> after = _status.Skip(mark).ToList();
                    int fetching = after.FindIndex(s => s.StartsWith("Fetching"));
                    return fetching >= 0 && after.IndexOf("Ready", fetching) > fetching;
                }
            });
        }

        /// <summary>Waits until no fetch runs: for half a second the status bar has shown nothing new, nor last a fetch's text.</summary>
        public void Idle()
        {
            Until("idle", () =>
            {
                int mark = Mark();
                Thread.Sleep(500);
                lock (_status)
                    return _status.Count == mark && !_status.Last().StartsWith("Fetching") ? "idle" : string.Join(" | ", _status.Skip(mark - 5));
            });
        }

        /// <summary>Once the window is idle, does what makes it fetch the list (a click, a blade), and waits for the fetch.</summary>
        public void Fetch(Func<Task<object>> start)
        {
            Idle();
            int mark = Mark();
            Wait(start());
            Fetched(mark);
        }

        public void Refresh() => Fetch(() => Click("btnRefresh"));

        public List<Dictionary<string, string>> Rows()
        {
            var grid = Control<DataGridView>("grdQuarantineFiles");
            return On(() => grid.Rows.Cast<DataGridViewRow>().Select(r => grid.Columns.Cast<DataGridViewColumn>()
                .ToDictionary(c => c.Name, c => Convert.ToString(r.Cells[c.Index].Value))).ToList());
        }

        public Dictionary<string, string> Row(string path) => Rows().LastOrDefault(r => r["OriginalPath"] == path);

        /// <summary>Waits for the file's row to show the status, and gives that row (a fetch may empty the grid at any time).</summary>
        public Dictionary<string, string> UntilRow(string path, string status)
        {
            Dictionary<string, string> row = null;
            Until(status, () => (row = Row(path))?["Status"]);
            return row;
        }

        /// <summary>Once the window is idle, selects the grid's rows of these files, and only them.</summary>
        public void Select(params string[] paths)
        {
            var grid = Control<DataGridView>("grdQuarantineFiles");
            Idle();
            Wait(Post(() =>
            {
                grid.ClearSelection();
                foreach (DataGridViewRow row in grid.Rows)
                    row.Selected = paths.Contains(Convert.ToString(row.Cells["OriginalPath"].Value));
            }));
        }

        /// <summary>Clicks the button, or the item of the grid's context menu, of that name; does not wait for what it opens.</summary>
        public Task<object> Click(string name)
        {
            ToolStripItemCollection menu = Control<DataGridView>("grdQuarantineFiles").ContextMenuStrip.Items;
            return Post(() =>
            {
                if (menu.ContainsKey(name))
                    menu[name].PerformClick();
                else
                    Control<Button>(name).PerformClick();
            });
        }

        public Task<object> Header(string column, MouseButtons button)
        {
            var grid = Control<DataGridView>("grdQuarantineFiles");
            var click = new DataGridViewCellMouseEventArgs(grid.Columns[column].Index, -1, 0, 0, new MouseEventArgs(button, 1, 0, 0, 0));
            return Post(() => typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new[] { click }));
        }

        public Form Dialog(string type)
        {
            Form dialog = null;
            Until(type, () => (dialog = On(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == type && f.Visible)))?.GetType().Name);
            return dialog;
        }

        /// <summary>Waits for the dialog of that type, fills it in and clicks its OK button.</summary>
        public void Confirm(string type, Action<Form> fill)
        {
            Form dialog = Dialog(type);
            Wait(Post(() => { fill(dialog); Control<Button>("btnOK", dialog).PerformClick(); }, dialog));
        }

        /// <summary>Clicks Quarantine, Delete or Import, and confirms the file dialog that it opens.</summary>
        public void FileDialog(string button, string files, string tag = null, bool ignoreReputation = false)
        {
            Task<object> click = Click(button);
            Confirm(nameof(FileSelectorAction), d =>
            {
                Control<TextBox>("txtFiles", d).Text = files;
                if (tag != null)
                {
                    Control<TextBox>("txtTag", d).Text = tag;
                    Control<CheckBox>("chkIgnoreReputation", d).Checked = ignoreReputation;
                }
            });
            Wait(click);
        }

        /// <summary>Confirms the restore dialog: to the original place (folder null), or to the folder.</summary>
        public void RestoreTo(string folder)
        {
            Confirm(nameof(RestoreSelector), d =>
            {
                Control<RadioButton>(folder == null ? "rdoOriginal" : "rdoFolder", d).Checked = true;
                Control<TextBox>("txtFolder", d).Text = folder ?? "";
            });
        }

        /// <summary>Sets the column's filter in the dialog that a right click on its header opens (Contains, Empty, HasValue).</summary>
        public void Filter(string column, string type, string value = "")
        {
            Task<object> click = Header(column, MouseButtons.Right);
            Confirm(nameof(RemediationManagerUI.Filter), d =>
            {
                Control<RadioButton>("rdo" + type, d).Checked = true;
                Control<TextBox>("txtValue", d).Text = value;
            });
            Wait(click);
        }

        /// <summary>Waits for a message box, answers it, and returns its text (Mono's MessageBoxForm keeps it in msgbox_text).</summary>
        public string Answer(DialogResult answer)
        {
            Form box = Dialog("MessageBoxForm");
            return On(() => { box.DialogResult = answer; return Text(box); }, box);
        }

        private static string Text(Form box) => (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box);

        /// <summary>Closes the dialogs that a test left open, and then fails with their texts.</summary>
        public void CloseDialogs()
        {
            List<Form> open = On(() => Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible).ToList());
            Assert.Empty(open.Select(f => On(() => { f.DialogResult = DialogResult.Cancel; return f.Text + ": " + Text(f); }, f)).ToList());
        }
    }
}
