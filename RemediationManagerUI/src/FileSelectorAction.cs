/*
 * A dialog built entirely in code. The constructor places controls at fixed positions and adds the
 * incident and reputation controls only for quarantine and delete. It also wires Browse to append
 * the picked files to the text box. OK and Cancel close the form through their DialogResult
 * values. The caller reads Files, ActionTag and IgnoreReputation afterwards.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RemediationManagerUI
{
  /// <summary>
  /// Asks for the files to quarantine, delete or import (one path a line), and for quarantine and
  /// delete also the incident tag and whether to ignore the reputation verdict.
  /// </summary>
  public class FileSelectorAction : Form
  {
    public enum FileActions
    {
      Quarantine,
      Delete,
      Import
    }

    private TextBox txtFiles = new TextBox { Name = "txtFiles", Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Location = new Point(12, 12), Size = new Size(360, 100) };
    private Button btnBrowse = new Button { Name = "btnBrowse", Text = "Browse...", Location = new Point(378, 10) };
    private Label lblTag = new Label { Text = "Incident:", Location = new Point(12, 123), AutoSize = true };
    private TextBox txtTag = new TextBox { Name = "txtTag", Location = new Point(70, 120), Size = new Size(302, 20) };
    private CheckBox chkIgnoreReputation = new CheckBox { Name = "chkIgnoreReputation", Text = "Ignore reputation", Location = new Point(12, 148), AutoSize = true };
    private Button btnOK = new Button { Name = "btnOK", Location = new Point(297, 176), DialogResult = DialogResult.OK };
    private Button btnCancel = new Button { Name = "btnCancel", Text = "Cancel", Location = new Point(378, 176), DialogResult = DialogResult.Cancel };

    public FileSelectorAction(FileActions action)
    {
      // The enum name becomes both the caption and the OK button's text, e.g. Quarantine gives
      // "Quarantine files" and a "Quarantine" button.
      Text = action + " files";
      btnOK.Text = action.ToString();
      ClientSize = new Size(465, 211);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = MinimizeBox = false;
      StartPosition = FormStartPosition.CenterParent;
      Controls.AddRange(new Control[] { txtFiles, btnBrowse, btnOK, btnCancel });
      // For Import these controls are never shown, but ActionTag and IgnoreReputation still read
      // them, giving empty text and false.
      if (action != FileActions.Import)
        Controls.AddRange(new Control[] { lblTag, txtTag, chkIgnoreReputation });
      // There is no AcceptButton, so Enter in the multi-line box starts a new line instead of
      // confirming.
      CancelButton = btnCancel;
      btnBrowse.Click += (s, e) =>
      {
        using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true })
        {
          if (dialog.ShowDialog() == DialogResult.OK)
            txtFiles.AppendText(string.Join(Environment.NewLine, dialog.FileNames) + Environment.NewLine);
        }
      };
    }

    /// <summary>
    /// The chosen paths; empty unless the dialog was confirmed.
    /// </summary>
    public string[] Files
    {
      get
      {
        // A cancelled or closed dialog yields no files, even if paths were typed.
        if (DialogResult != DialogResult.OK)
          return new string[0];
        // Lines are trimmed and blank ones dropped; duplicates are kept. E.g. " C:\a.txt ", an
        // empty line and "C:\a.txt" give two entries of "C:\a.txt".
        return txtFiles.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
      }
    }

    public string ActionTag
    {
      get { return txtTag.Text; }
    }

    public bool IgnoreReputation
    {
      get { return chkIgnoreReputation.Checked; }
    }
  }
}
