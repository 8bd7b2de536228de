/*
 * Runs the quarantine management window: it lists quarantined items fetched through a remediation
 * proxy in a filterable grid, and sends quarantine, delete, import, restore and permanent-delete
 * requests. The id the proxy returns for each request is stored in _requests with the file path
 * and request type. RemCallbackHandler looks each callback up there to report progress, and it
 * refreshes the list after a success. FetchQuarantineList rebuilds the list on a background thread
 * by filling a DataTable, then rebinds the grid through Invoke; status text reaches the UI thread
 * the same way. Column filters are kept per column name and combined into one DataView row filter.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using RemediationProxyLib;
using RemediationServiceContractLib;
using System.Data;
using System.Threading;
using System.IO;
using System.Reflection;
using System.Text;
using RemediationManagerUI.Properties;
using Microsoft.Win32;
using ValteTra.Helper;



namespace RemediationManagerUI
{
  public partial class RemMgr : Form
  {
    /// <summary>
    /// The base directory plus the friendly name plus ".log"; for example, a friendly name of
    /// "RemUI.exe" gives "RemUI.exe.log" in that directory.
    /// </summary>
    private static readonly string LogName = AppDomain.CurrentDomain.BaseDirectory + AppDomain.CurrentDomain.FriendlyName + ".log";

    /// <summary>
    /// Set at the end of a successful load. Until then, drop-down changes only record their time
    /// and start no refresh.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Maps the id returned by each proxy call to the local request, so callbacks can find its path
    /// and type. It is read and written under _locker.
    /// </summary>
    private Dictionary<long, InternalRequest> _requests;

    /// <summary>
    /// Backing table for the grid, with one column per SerializedQuarantine property. Its
    /// DefaultView carries the column filters.
    /// </summary>
    private DataTable _quarantineDB;
    RemediationProxy _proxy;

    /// <summary>
    /// The active filter for each column name. A Contains filter with empty text is removed rather
    /// than stored.
    /// </summary>
    private Dictionary<string, FilterValue> _filters;

    RestoreSelector _restoreSelector;
    /// <summary>
    /// Client chosen in the drop-down. FetchQuarantineList keeps only this client's items unless it
    /// is Master.
    /// </summary>
    ClientIdentifier _lstClientsSelectedItem;
    /// <summary>
    /// Time of the latest drop-down change. The debounce thread waits until 500 ms have passed
    /// since it.
    /// </summary>
    DateTime _selectedIndexChangeTime;
    /// <summary>
    /// True while a debounce thread runs, so a burst of changes starts only one thread.
    /// </summary>
    bool _waitingForSelectedIndexChanged;
    btnRefreshClicked _btnRefreshClick;
    /// <summary>
    /// True while FetchQuarantineList rebuilds the table; grid selection changes are ignored during
    /// that time.
    /// </summary>
    bool isListLoading;

    /// <summary>
    /// Immutable pair of filter kind and text, as chosen in the Filter dialog for one column.
    /// </summary>
    private class FilterValue
    {
      public FilterValue(Filter.FilterTypes filterType, string value)
      {
        FilterType = filterType;
        Value = value;
      }

      public Filter.FilterTypes FilterType { get; private set; }
      public string Value { get; private set; }
    }

    /// <summary>
    /// Guards _requests and the starting of fetch threads.
    /// </summary>
    object _locker = new object();
    /// <summary>
    /// Held by FetchQuarantineList for the whole fetch, so overlapping refreshes run one after
    /// another.
    /// </summary>
    object _listLocker = new object();
    /// <summary>
    /// Serializes appends to the log file from the UI thread, fetch threads and service callbacks.
    /// </summary>
    object _logLocker = new object();
    updateButtonVisibility _updateButtonVisibility;
    /// <summary>
    /// Registry location of a value whose letters decide which buttons ShowHiddenButtons displays.
    /// </summary>
    public const string DisplayHiddenButtonsRegistryPath = @"WeldeVel\Endpoint Security\Remediation";
    public const string DisplayHiddenButtonsRegistryName = "DisplayHiddenButtons";
    private updateGridDS _dlgUpdateDS; //for calls to GridDataSource from background threads
    updateStatus _dlgUpdateStatus; //for calls to UpdateStatus from background threads
    /// <summary>
    /// Delegates are built once so that worker threads can pass them to Invoke. The RestoreSelector
    /// is created once and reused, and its RestoreFile event starts the restores of the selected
    /// rows.
    /// </summary>
    public RemMgr()
    {
      InitializeComponent();
      _dlgUpdateStatus = HostUpdateStatus; //delegate
      _dlgUpdateDS = HostUpdateGridDS; //delegate
      _updateButtonVisibility = UpdateButtonVisibility;
      _btnRefreshClick = btnRefresh_Click;
      _filters = new Dictionary<string, FilterValue>();
      _restoreSelector = new RestoreSelector();
      _restoreSelector.RestoreFile += new EventHandler<TextArgs>(_restoreSelector_RestoreFile);
   }

    private delegate void updateButtonVisibility(Button button, bool isVisible);
    private delegate void btnRefreshClicked(object sender, EventArgs e);


    /// <summary>
    /// Builds the table, the client list and the proxy, then runs the first refresh. Any exception
    /// shows a message and exits the application.
    /// </summary>
    private void RemMgr_Load(object sender, EventArgs e)
    {
      try
      {
        btnOptions.Visible = false;

        UpdateStatus("Initializing...");

        _quarantineDB = new DataTable("Quarantine DB");

        // Only the property named "DateTime" gets a DateTime column, so it sorts as a date; the
        // other columns use the default string type.
        foreach (PropertyInfo prop in typeof(SerializedQuarantine).GetProperties())
        {
          if (prop.Name == "DateTime")
            _quarantineDB.Columns.Add(prop.Name, typeof(DateTime));
          else
            _quarantineDB.Columns.Add(prop.Name);
        }

        //service ids
        var data = new Dictionary<ClientIdentifier, string>
        {
          {ClientIdentifier.Master, "All"},
          {ClientIdentifier.UI, "Management UI"},
          {ClientIdentifier.AB, "Anti Bot"},
          {ClientIdentifier.AM, "Anti Malware"},
          {ClientIdentifier.EFR, "Forensics"},
          {ClientIdentifier.TE, "Threat Emulation"},
          {ClientIdentifier.Internal, "Internal"},
        };

        // Binding a dictionary makes each item a KeyValuePair. lstClients_SelectedIndexChanged
        // casts SelectedItem back to that type.
        lstClients.DataSource = new BindingSource(data, null);
        lstClients.DisplayMember = "Value";
        lstClients.ValueMember = "Key";

        grdQuarantineFiles.DataError += new DataGridViewDataErrorEventHandler(grdQuarantineFiles_DataError);

        // The static proxy setup, with this UI's client id and both callbacks, runs before any
        // proxy instance is created.
        RemediationProxy.Initialize(ClientIdentifier.UI, RemCallbackHandler, LogCallbackHandler);

        _proxy = new RemediationProxy();
        _requests = new Dictionary<long, InternalRequest>();

        // Set before the first refresh, so drop-down changes from now on trigger refreshes.
        _loaded = true;

        UpdateStatus("Ready");
        btnRefresh_Click(btnRefresh, e);
      }
      catch (Exception ex)
      {
        MessageBox.Show("Failed to load:\r\n" + ex.Message, "Error loading REMUI", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Application.Exit();
      }
    }

    /// <summary>
    /// Subscribing with an empty body suppresses the grid's default data-error dialog.
    /// </summary>
    void grdQuarantineFiles_DataError(object sender, DataGridViewDataErrorEventArgs e)
    {
    }

    /// <summary>
    /// Debounces the drop-down. Each change stamps the time, and a single background thread spins
    /// until 500 ms pass with no new change, then runs the refresh on the UI thread. For example,
    /// changes at 0, 200 and 400 ms give one refresh at about 900 ms.
    /// </summary>
    void lstClients_SelectedIndexChanged(object sender, EventArgs e)
    {
      _selectedIndexChangeTime = DateTime.Now;
      if (_loaded)
      {
        KeyValuePair<ClientIdentifier, string> kvSelectedItem = (KeyValuePair<ClientIdentifier, string>)lstClients.SelectedItem;
        _lstClientsSelectedItem = kvSelectedItem.Key;

        if (!_waitingForSelectedIndexChanged)
        {
          _waitingForSelectedIndexChanged = true;
          new Thread(() =>
          {
            do
            {
            }
            while (DateTime.Now - _selectedIndexChangeTime < new TimeSpan(0, 0, 0, 0, 500));

            try
            {
              this.Invoke(_btnRefreshClick, btnRefresh, new EventArgs());
            }
            catch (InvalidOperationException ex)
            {
              //form being disposed. no problem.
            }
            // Cleared only after the refresh is invoked, so a change during the wait just moves
            // the time stamp.
            _waitingForSelectedIndexChanged = false;
          }).Start();
        }
      }
    }

    /// <summary>
    /// Runs on the UI thread and also on callback threads. ShowHiddenButtons goes through Invoke,
    /// so it works from either.
    /// </summary>
    void btnRefresh_Click(object sender, EventArgs e)
    {
      ShowHiddenButtons();

      lock (_locker)
      {
        // Each click starts a new thread. The lock FetchQuarantineList takes makes overlapping
        // fetches wait for each other.
        new Thread(FetchQuarantineList).Start();  //long process, need a separate thread
      }
    }

    //show buttons hidden by DisplayHiddenButtons reg value
    private void  ShowHiddenButtons()
    {
        // Each letter of the value, in any case, shows one button: D Delete, Q Quarantine, I
        // Import, P Permanently Delete, R Restore. For example, "dr" shows Delete and Restore and
        // hides the other three. With no value, visibility is left as it is.
        string value = (string)RegistryHelper.GetValueByPath(
              RegistryHelper.OpenKey_Software_x86(false),
              DisplayHiddenButtonsRegistryPath,
              DisplayHiddenButtonsRegistryName);
        if (value != null)
        {
            value = value.ToUpper();
            this.Invoke(_updateButtonVisibility, btnDelete, value.IndexOf('D') >= 0);
            this.Invoke(_updateButtonVisibility, btnQuarantine, value.IndexOf('Q') >= 0);
            this.Invoke(_updateButtonVisibility, btnImport, value.IndexOf('I') >= 0);
            this.Invoke(_updateButtonVisibility, btnPermDelete, value.IndexOf('P') >= 0);
            this.Invoke(_updateButtonVisibility, btnRestore, value.IndexOf('R') >= 0);
        }
    }

    void UpdateButtonVisibility(Button button, bool isVisible)
    {
        button.Visible = isVisible;
    }


   private delegate void updateGridDS(Object datasource);

   /// <summary>
   /// Runs on the UI thread through _dlgUpdateDS; a null data source unbinds the grid.
   /// </summary>
   private void HostUpdateGridDS(Object datasource)
   {
      grdQuarantineFiles.DataSource = datasource;
   }

   /// <summary>
   /// Sends each chosen file for quarantine and keys the request by the returned id. A failure for
   /// one file, including a repeated id rejected by Dictionary.Add, is shown, and the loop goes on
   /// to the next file.
   /// </summary>
   void btnQuarantine_Click(object sender, EventArgs e)
   {
     using (FileSelectorAction remAction = new FileSelectorAction(FileSelectorAction.FileActions.Quarantine))
     {
       remAction.ShowDialog();

       if (remAction.Files.Length > 0)
       {
         lock (_locker)    //block paralleling remediations
         {
           foreach (string f in remAction.Files)
           {
             InternalRequest req = new InternalRequest(f, RequestType.Quarantine);

             try
             {
               _requests.Add(_proxy.RemediateFile(req.Path, RemediationType.Quarantine, remAction.ActionTag, remAction.IgnoreReputation, null, RemCallbackHandler), req);
             }
             catch (Exception ex)
             {
               MessageBox.Show(string.Format("Failed to Quarantine File {0}, error: {1}", req.Path, ex.Message));
             }
           }
         }
       }
     }
   }


   /// <summary>
   /// Same flow as quarantine, with the Delete remediation type.
   /// </summary>
   void btnDelete_Click(object sender, EventArgs e)
   {
     using (FileSelectorAction remAction = new FileSelectorAction(FileSelectorAction.FileActions.Delete))
     {
       remAction.ShowDialog();

       if (remAction.Files.Length > 0)
       {
         lock (_locker)    //block paralleling remediations
         {
           foreach (string f in remAction.Files)
           {
             InternalRequest req = new InternalRequest(f, RequestType.Delete);

             try
             {
               _requests.Add(_proxy.RemediateFile(req.Path, RemediationType.Delete, remAction.ActionTag, remAction.IgnoreReputation, null, RemCallbackHandler), req);
             }
             catch (Exception ex)
             {
               MessageBox.Show(string.Format("Failed to Delete File {0}, error: {1}", req.Path, ex.Message));
             }

           }
         }
       }
     }
   }


   /// <summary>
   /// Restores each selected row whose status is Quarantined. Empty e.Text restores to the original
   /// location. Otherwise the file goes into that folder under its original name, e.g. folder
   /// "D:\out" with path "C:\a\b.exe" gives "D:\out\b.exe".
   /// </summary>
   void _restoreSelector_RestoreFile(object sender, TextArgs e)
   {
     lock (_locker)    //callbacks look the requests up under it
     foreach (DataGridViewRow r in grdQuarantineFiles.SelectedRows)
     {
       DataRowView row = (DataRowView)r.DataBoundItem;
       if (row["Status"].ToString() == SerializedQuarantine.SerializedQuarantineStatus.Quarantined.ToString())
       {
         // do not restore deleted files
         InternalRequest req = new InternalRequest(row["OriginalPath"].ToString(), RequestType.Restore);

         try
         {
           if (string.IsNullOrWhiteSpace(e.Text))
             _requests.Add(_proxy.RestoreFileFromQuarantine(long.Parse(row["Id"].ToString()), FileRestoreFlags.OverwriteIfExists | FileRestoreFlags.CreateNewFileIfOriginalUnavailable, RemCallbackHandler), req);
           else
           {
             string destination = Path.Combine(e.Text, new FileInfo(row["OriginalPath"].ToString()).Name);
             _requests.Add(_proxy.RestoreFileFromQuarantineToPath(long.Parse(row["Id"].ToString()), destination, FileRestoreFlags.OverwriteIfExists | FileRestoreFlags.CreateNewFileIfOriginalUnavailable, RemCallbackHandler), req);
           }

         }
         catch(Exception ex)
         {
           // The exception is rethrown to whoever raised RestoreFile, so rows after the failing
           // one are not sent.
           throw;
         }
       }
     }
   }

    /// <summary>
    /// The dialog raises RestoreFile with the chosen folder, and _restoreSelector_RestoreFile
    /// handles it.
    /// </summary>
    void btnRestore_Click(object sender, EventArgs e)
    {
      _restoreSelector.ShowDialog();
    }

    /// <summary>
    /// Permanently deletes each selected Quarantined item by its Id; a failure is shown for that
    /// row and the loop continues.
    /// </summary>
    void btnPermDelete_Click(object sender, EventArgs e)
    {
      lock (_locker)    //callbacks look the requests up under it
      foreach (DataGridViewRow r in grdQuarantineFiles.SelectedRows)
      {
        DataRowView row = (DataRowView)r.DataBoundItem;
        if (row["Status"].ToString() == SerializedQuarantine.SerializedQuarantineStatus.Quarantined.ToString())
        {
          InternalRequest req = new InternalRequest(row["OriginalPath"].ToString(), RequestType.DeleteQuarantinedFile);

          try
          {
            _requests.Add(_proxy.DeleteQuarantinedFileById(long.Parse(row["Id"].ToString()), RemCallbackHandler), req);
          }
          catch (Exception ex)
          {
            MessageBox.Show(string.Format("Failed to Delete File {0}, error: {1}", req.Path, ex.Message));
          }
        }
      }
    }

    void btnOptions_Click(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// Enables restore and permanent delete, on both the buttons and the context menu, when at
    /// least one selected row is still Quarantined.
    /// </summary>
    void grdQuarantineFiles_SelectionChanged(object sender, EventArgs e)
    {
        if (isListLoading) // control editor is not ready to this event at loading phase.
            return;
        
        // A fetch holding the list invokes this thread, so waiting for it here would hang the
        // window: the selection is left to the fetch, which rebinds the grid.
        if (!Monitor.TryEnter(_listLocker))
            return;
        try
        {
        bool enableButtons = false;

        foreach (DataGridViewRow r in grdQuarantineFiles.SelectedRows)
        {
          DataRowView row = (DataRowView)r.DataBoundItem;
          if (row != null)
          {
            if (row["Status"].ToString() == SerializedQuarantine.SerializedQuarantineStatus.Quarantined.ToString())
            {
              enableButtons = true;
              break;
            }
          }
        }
        // Enabled changes even while the buttons are hidden, and the context menu handlers check
        // these flags.
        btnPermDelete.Enabled = enableButtons;
        btnRestore.Enabled = enableButtons;
        deletePermanentlyToolStripMenuItem.Enabled = enableButtons;
        restoreToolStripMenuItem.Enabled = enableButtons;
      }
        finally
        {
          Monitor.Exit(_listLocker);
        }
    }

    /// <summary>
    /// Import runs on the UI thread, one file at a time. QuarantineImport returns the new item id,
    /// and GetQuarantineById supplies the original path for the request record.
    /// </summary>
    void btnImport_Click(object sender, EventArgs e)
    {
      using (FileSelectorAction remAction = new FileSelectorAction(FileSelectorAction.FileActions.Import))
      {
        remAction.ShowDialog();

        if (remAction.Files.Length > 0)
        {
          // block multiple pressing on import and parallel file remediation
          btnImport.Enabled = false;
          UseWaitCursor = true;
          // DoEvents lets the disabled button and wait cursor paint before the blocking proxy
          // calls.
          Application.DoEvents();

          int fileNumber = 1;
          foreach (string file in remAction.Files)
          {
            try
            {
              // Shows the share finished before this file; with 3 files that is 0, 33 and 66
              // percent.
              UpdateStatus(string.Format("Importing... {0}/{1} ({2})", fileNumber, remAction.Files.Length, Path.GetFileName(file)), true, (fileNumber - 1) * 100 / remAction.Files.Length);
              fileNumber++;
              long id = _proxy.QuarantineImport(file);

              Quarantine q;
              _proxy.GetQuarantineById(id, out q);
              // Imported items are registered as Restore requests, so their callbacks show the
              // original file name. Only this is under _locker: the service notifies while it
              // imports, RemCallbackHandler waits for _locker, and under Mono the import's reply
              // waits for that notification (a hang).
              lock (_locker)
              {
                _requests.Add(id, new InternalRequest(q.OriginalPath, RequestType.Restore));
              }
            }
            catch (Exception ex)
            {
              MessageBox.Show("Failed to import \"" + file + "\"" + Environment.NewLine + "Error: " + ex.Message, "Import quarantined file");
            }
          }
          btnImport.Enabled = true;
          UseWaitCursor = false;
          Application.DoEvents();

          // The refresh runs after the imports, so the table shows the newly imported items.
          btnRefresh_Click(btnRefresh, EventArgs.Empty);


        }
      }
    }

    /// <summary>
    /// Runs on the UI thread. pct is clamped to 0..100, so 130 shows 100% and -5 shows 0%.
    /// </summary>
    private void HostUpdateStatus(string status, bool showPct, int pct) //Let it be host-private.
    {
      lblStatus.Text = status;
      lblProgressPct.Visible = showPct;
      barProgress.Visible = showPct;

      int correctedPct = pct < 0 ? 0 : pct > 100 ? 100 : pct;

      lblProgressPct.Text = correctedPct.ToString() + "%";
      barProgress.Value = correctedPct;
    }

    /// <summary>
    /// Invoke runs the update on the UI thread and blocks until it is done. An
    /// InvalidOperationException while the window closes is ignored.
    /// </summary>
    private void UpdateStatus(string status, bool showPct, int pct)
    {
      try
      {
        this.Invoke(_dlgUpdateStatus, status, showPct, pct);
      }
      catch (InvalidOperationException ex)
      {
        //form being disposed. no problem.
      }
    }

    private void UpdateStatus(string status)
    {
      UpdateStatus(status, false, 0);
    }

    private delegate void updateStatus(string status, bool showPct, int pct);

    /// <summary>
    /// Called for each status change of a request. Callbacks whose client is not Internal, Master
    /// or UI, or whose id is not in _requests, are ignored.
    /// </summary>
    private void RemCallbackHandler(RequestInfo request)
    {
      if (request.ClientId != ClientIdentifier.Internal && request.ClientId != ClientIdentifier.Master && request.ClientId != ClientIdentifier.UI)
        return;

      InternalRequest req;
      // Only the lookup holds _locker: the status updates below wait for the UI thread, which may
      // itself be waiting for _locker (Quarantine, Delete, Import).
      lock (_locker)
      {
        if (!_requests.ContainsKey(request.RequestId))
          return;

        req = _requests[request.RequestId];
      }

        req.CurrentServiceSideInfo = request;

        // Takes the text after the last backslash. With no backslash, LastIndexOf gives -1 and the
        // whole path is kept.
        string fileName = req.Path.Substring(req.Path.LastIndexOf("\\") + 1);

        switch (request.Status)
        {
          case RequestStatus.Canceled:
            UpdateStatus("Cancelled: " + fileName);
            return;

          case RequestStatus.Failure:
            UpdateStatus("Failed: " + fileName);
            // A failed restore offers a custom folder. The dialog is shown on the UI thread
            // through Invoke, and its choice returns through RestoreFile.
            if (req.Type == RequestType.Restore)
            {
              if (MessageBox.Show(string.Format("Failed to restore file '{0}'\nDo you want to restore the file in a specific folder?", fileName), "Failed to restore file", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
              {
                _restoreSelector.SetCustomRestore();
                this.Invoke((MethodInvoker)(() =>
                  {
                    _restoreSelector.ShowDialog();
                  }));
              }
            }
            break;
          case RequestStatus.FalsePositive:
            UpdateStatus("False Positive: " + fileName);
            return;

          case RequestStatus.FileNotExist:
            UpdateStatus("File not found: " + fileName);
            return;

          case RequestStatus.InProgress:
            // request.Value is shown as the percentage; HostUpdateStatus clamps it to 0..100.
            UpdateStatus("Working on: " + fileName, true, (int)request.Value);
            return;

          case RequestStatus.Pending:
            UpdateStatus("Pending: " + fileName, true, 0);
            return;

          case RequestStatus.RebootRequired:
            // Refreshes the list without changing the status text.
            btnRefresh_Click(btnRefresh, new EventArgs());
            break;

          case RequestStatus.Success:
            UpdateStatus("Done: " + fileName, true, 100);
            // Shows 100% and refreshes, so the grid reflects the item's new state.
            btnRefresh_Click(btnRefresh, new EventArgs());
            break;
        }
    }

    private void LogCallbackHandler(string log)
    {
      LogMsg("SvcLog:" + log);
    }

    /// <summary>
    /// Each line holds the date, the time, the thread id in hex and the text; thread 10 is written
    /// as 0xa.
    /// </summary>
    private void LogMsg(string log)
    {
      lock (_logLocker)
      {
        File.AppendAllText(LogName, string.Format("{0},0x{1},{2}{3}", DateTime.Now.ToString("yyyy-MM-dd,HH:mm:ss"), Thread.CurrentThread.ManagedThreadId.ToString("x"), log, Environment.NewLine));
      }
    }

    /// <summary>
    /// Prepares text for a DataView LIKE pattern. [, ], * and % are wrapped in brackets so they
    /// match literally, and a single quote is doubled so it stays inside the string literal. For
    /// example, "50%'s" becomes "50[%]''s", and null gives "".
    /// </summary>
    private static string EscapeLikeValue(string value)
    {
      if (value == null)
        return "";

      StringBuilder escaped = new StringBuilder();
      foreach (char c in value)
      {
        if (c == '[' || c == ']' || c == '*' || c == '%')
          escaped.Append('[').Append(c).Append(']');
        else if (c == '\'')
          escaped.Append("''");
        else
          escaped.Append(c);
      }
      return escaped.ToString();
    }

    /// <summary>
    /// A right click on a header edits that column's filter; a middle click lists the active
    /// filters.
    /// </summary>
    private void grdQuarantineFiles_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
    {
      switch (e.Button)
      {
        case (MouseButtons.Right):
          FilterValue currentFilter = new FilterValue(Filter.FilterTypes.Contains, "");
          string columnName = _quarantineDB.Columns[e.ColumnIndex].ColumnName;
          if (_filters.ContainsKey(columnName))
            currentFilter = _filters[columnName];

          Filter dialog = new Filter(columnName, currentFilter.FilterType, currentFilter.Value);
          if (dialog.ShowDialog() == DialogResult.OK)
          {
            FilterValue fv = new FilterValue(dialog.FilterType, dialog.FilterValue);

            _filters[columnName] = fv;

            // A Contains filter with empty text means no filter, so the column's entry is removed.
            if (dialog.FilterType == Filter.FilterTypes.Contains && dialog.FilterValue.Length == 0)
              _filters.Remove(columnName);

            // The whole expression is rebuilt from every stored filter joined with AND. For
            // example, OriginalPath containing "tmp" plus DateTime having a value gives
            // "OriginalPath LIKE '%tmp%' AND Convert(DateTime, 'System.String')<>''".
            StringBuilder filter = new StringBuilder();
            bool first = true;
            foreach (string s in _filters.Keys)
            {
              fv = _filters[s];

              if (first)
                first = false;
              else
                filter.Append(" AND ");

              // A column that is not text (DateTime) is compared by its text form.
              string column = _quarantineDB.Columns[s].DataType == typeof(string) ? s : "Convert(" + s + ", 'System.String')";
              switch (fv.FilterType)
              {
                case Filter.FilterTypes.Contains:
                  filter.Append(column + " LIKE '%" + EscapeLikeValue(fv.Value) + "%'");
                  break;
                case Filter.FilterTypes.Empty:
                  // Empty matches either blank text or a null cell.
                  filter.Append( "(" + column + "='' OR " + s + " IS NULL)");
                  break;
                case Filter.FilterTypes.HasValue:
                  filter.Append(column + "<>''");
                  break;
              }
            }
            _quarantineDB.DefaultView.RowFilter = filter.ToString();
          }
          break;
        // Lists each filter in readable form, with values shown unescaped.
        case (MouseButtons.Middle):
          StringBuilder hintFilter = new StringBuilder();
          foreach (string s in _filters.Keys)
          {
            FilterValue fv;
            fv = _filters[s];
            switch (fv.FilterType)
            {
              case Filter.FilterTypes.Contains:
                hintFilter.Append(s + " contains \"" + fv.Value + "\"\r\n");
                break;
              case Filter.FilterTypes.Empty:
                hintFilter.Append(s + " is empty\r\n");
                break;
              case Filter.FilterTypes.HasValue:
                hintFilter.Append(s + " has a value\r\n");
                break;
            }
          }
          MessageBox.Show("Active Filter:\r\n\r\n" + hintFilter.ToString(), "Table Filters", MessageBoxButtons.OK, MessageBoxIcon.Information);
          break;
      }
    }

    /// <summary>
    /// Drops every column filter so all loaded rows show again.
    /// </summary>
    private void btnClearFilters_Click(object sender, EventArgs e)
    {
      _filters.Clear();

      _quarantineDB.DefaultView.RowFilter = "";
    }

    /// <summary>
    /// Each selected row becomes [Column] = "value" for every table column, joined by ", ", with
    /// rows separated by CRLF. Rows without a bound item are skipped.
    /// </summary>
    private void copyToolStripMenuItem_Click(object sender, EventArgs e)
    {
      StringBuilder copied = new StringBuilder();

      bool firstRow = true;
      foreach (DataGridViewRow r in grdQuarantineFiles.SelectedRows)
      {
        DataRowView row = (DataRowView)r.DataBoundItem;
        if (row != null)
        {
          if (firstRow)
            firstRow = false;
          else
            copied.Append("\r\n");

          DataTable table = row.DataView.Table;

          bool firstColumn = true;
          foreach (DataColumn col in table.Columns)
          {
            if (firstColumn)
              firstColumn = false;
            else
              copied.Append(", ");

            copied.Append(string.Format("[{0}] = \"{1}\"", col.ColumnName, row[col.ColumnName].ToString()));
          }
        }
      }
      Clipboard.SetText(copied.ToString());
      MessageBox.Show("Data copied to the Clipboard", "Copy data", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Acts only when the matching button is enabled, which SelectionChanged sets from the current
    /// selection.
    /// </summary>
    private void restoreToolStripMenuItem_Click(object sender, EventArgs e)
    {
      if (btnRestore.Enabled)
        btnRestore_Click(btnRestore, new EventArgs());
    }

    private void deletePermanentlyToolStripMenuItem_Click(object sender, EventArgs e)
    {
      if (btnPermDelete.Enabled)
        btnPermDelete_Click(btnPermDelete, new EventArgs());
    }



    /// <summary>
    /// Runs on a background thread and holds _listLocker throughout. If the id list cannot be
    /// fetched, the status shows the failure, the exception is logged and the grid is left as it
    /// is.
    /// </summary>
    private void FetchQuarantineList()
    {
      lock (_listLocker)
      {
        long[] ids;

        try
        {
          _proxy.GetQuarantineList(out ids);
        }
        catch (Exception ex)
        {
          UpdateStatus("Fetching failed");
          LogMsg(ex.ToString());
          return;
        }

        // Set before unbinding, so selection events raised while the grid changes are skipped.
        isListLoading = true;
        UpdateStatus("Fetching");
        // The grid is unbound while this thread fills the table, so that only the UI thread changes
        // the grid (a bound grid follows the table's changes on the thread that makes them).
        try
        {
          this.Invoke(_dlgUpdateDS, new object[] { null });
        }
        catch (InvalidOperationException)
        {
        }
        _quarantineDB.Clear();

        int count = ids.Length;

        Quarantine q = new Quarantine();

        if (count > 0)
        {
          int i = 0;

          // Progress is i * 100 / count; with 4 ids it shows 0, 25, 50, 75 and 100.
          UpdateStatus("Fetching " + i + " / " + count, true, i * 100 / count);

          foreach (long id in ids)
          {
            try
            {
              _proxy.GetQuarantineById(id, out q);

              UpdateStatus("Fetching " + (++i) + " / " + count, true, i * 100 / count);

              // Master keeps items from every client; any other choice keeps only matching items.
              if (_lstClientsSelectedItem == ClientIdentifier.Master || q.ClientId == _lstClientsSelectedItem)
                _quarantineDB.LoadDataRow(new SerializedQuarantine(q).GetPropArray(), false);
            }
            catch (Exception ex)
            {
              // An item whose lookup throws is logged and left out, and the counter does not
              // advance for it.
              LogMsg(ex.ToString());
            }
          }
        }

        //"changing" datasource to null to cancel datagrid selection 
        object dummyDataSourceValue = null;
        // Binding null and then the table resets the grid, so no earlier selection carries over.
        try
        {
          this.Invoke(_dlgUpdateDS, dummyDataSourceValue);
          this.Invoke(_dlgUpdateDS, new object[] { _quarantineDB });

        }
        catch (InvalidOperationException ex)
        {
          //form being disposed. no problem.
        }

        UpdateStatus("Ready");
        // Cleared after the rebind, so the selection events it raises are ignored.
        isListLoading = false;
      }
    }
  }
}
