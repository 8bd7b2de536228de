/*
 * A small fixed dialog for one column's filter. The constructor selects the radio button matching
 * the current type and fills in the current value. After OK, the caller reads FilterType and
 * FilterValue. Enter confirms and Esc cancels.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RemediationManagerUI
{
  /// <summary>
  /// Asks for one column's filter: contains a text, is empty, or has a value.
  /// </summary>
  public class Filter : Form
  {
    public enum FilterTypes
    {
      Contains,
      Empty,
      HasValue
    }

    private RadioButton rdoContains = new RadioButton { Name = "rdoContains", Text = "Contains:", Location = new Point(12, 12), AutoSize = true };
    private TextBox txtValue = new TextBox { Name = "txtValue", Location = new Point(100, 10), Size = new Size(180, 20) };
    private RadioButton rdoEmpty = new RadioButton { Name = "rdoEmpty", Text = "Is empty", Location = new Point(12, 38), AutoSize = true };
    private RadioButton rdoHasValue = new RadioButton { Name = "rdoHasValue", Text = "Has a value", Location = new Point(12, 64), AutoSize = true };
    private Button btnOK = new Button { Name = "btnOK", Text = "OK", Location = new Point(124, 96), DialogResult = DialogResult.OK };
    private Button btnCancel = new Button { Name = "btnCancel", Text = "Cancel", Location = new Point(205, 96), DialogResult = DialogResult.Cancel };

    public Filter(string column, FilterTypes filterType, string value)
    {
      Text = "Filter " + column;
      ClientSize = new Size(292, 131);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = MinimizeBox = false;
      StartPosition = FormStartPosition.CenterParent;
      Controls.AddRange(new Control[] { rdoContains, txtValue, rdoEmpty, rdoHasValue, btnOK, btnCancel });
      AcceptButton = btnOK;
      CancelButton = btnCancel;
      // The three buttons share one container, so only one stays checked. A filterType outside the
      // enum checks none of them, and FilterType then reads as Contains.
      rdoContains.Checked = filterType == FilterTypes.Contains;
      rdoEmpty.Checked = filterType == FilterTypes.Empty;
      rdoHasValue.Checked = filterType == FilterTypes.HasValue;
      // A null value shows as an empty box.
      txtValue.Text = value ?? "";
    }

    public FilterTypes FilterType
    {
      // Contains is the fallback whenever neither of the other two buttons is checked.
      get { return rdoEmpty.Checked ? FilterTypes.Empty : rdoHasValue.Checked ? FilterTypes.HasValue : FilterTypes.Contains; }
    }

    public string FilterValue
    {
      // Returned as typed, even when Is empty or Has a value is chosen.
      get { return txtValue.Text; }
    }
  }
}
