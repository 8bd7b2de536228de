/*
 * A restore dialog that reports its choice through the RestoreFile event instead of a property.
 * Clicking Restore raises the event with a folder path or empty text, and then the button's
 * DialogResult closes the form. Browse fills the folder box and switches to the folder option.
 * SetCustomRestore makes only that switch.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RemediationManagerUI
{
  /// <summary>
  /// Asks where to restore: the original place (RestoreFile gets an empty text) or a folder (the
  /// folder's path).
  /// </summary>
  public class RestoreSelector : Form
  {
    /// <summary>
    /// Checked at start, so pressing Restore without changes restores to the original place.
    /// </summary>
    private RadioButton rdoOriginal = new RadioButton { Name = "rdoOriginal", Text = "Original location", Checked = true, Location = new Point(12, 12), AutoSize = true };
    private RadioButton rdoFolder = new RadioButton { Name = "rdoFolder", Text = "Specific folder:", Location = new Point(12, 38), AutoSize = true };
    private TextBox txtFolder = new TextBox { Name = "txtFolder", Location = new Point(30, 62), Size = new Size(250, 20) };
    private Button btnBrowse = new Button { Name = "btnBrowse", Text = "...", Location = new Point(286, 60), Size = new Size(30, 23) };
    private Button btnOK = new Button { Name = "btnOK", Text = "Restore", Location = new Point(160, 96), DialogResult = DialogResult.OK };
    private Button btnCancel = new Button { Name = "btnCancel", Text = "Cancel", Location = new Point(241, 96), DialogResult = DialogResult.Cancel };

    public event EventHandler<TextArgs> RestoreFile;

    public RestoreSelector()
    {
      Text = "Restore";
      ClientSize = new Size(328, 131);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = MinimizeBox = false;
      StartPosition = FormStartPosition.CenterParent;
      Controls.AddRange(new Control[] { rdoOriginal, rdoFolder, txtFolder, btnBrowse, btnOK, btnCancel });
      AcceptButton = btnOK;
      CancelButton = btnCancel;
      btnBrowse.Click += (s, e) =>
      {
        using (FolderBrowserDialog dialog = new FolderBrowserDialog())
        {
          if (dialog.ShowDialog() == DialogResult.OK)
          {
            txtFolder.Text = dialog.SelectedPath;
            // Picking a folder implies choosing that option, so the radio button follows.
            rdoFolder.Checked = true;
          }
        }
      };
      // Subscribers run from the button's Click handler, on the UI thread, before ShowDialog
      // returns.
      btnOK.Click += (s, e) =>
      {
        // No subscriber means nothing happens. With Specific folder checked but an empty box, the
        // text is empty, the same as for Original location.
        if (RestoreFile != null)
          RestoreFile(this, new TextArgs(rdoFolder.Checked ? txtFolder.Text : ""));
      };
    }

    /// <summary>
    /// Preselects the folder choice, for a restore to the original place that failed.
    /// </summary>
    public void SetCustomRestore()
    {
      // Only moves the selection; txtFolder keeps whatever text it already has.
      rdoFolder.Checked = true;
    }
  }
}
