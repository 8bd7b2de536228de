using System.Drawing;

namespace RemediationManagerUI.Properties
{
  /// <summary>
  /// The header and background images of the form; blank placeholders.
  /// </summary>
  internal static class Resources
  {
    internal static Bitmap top_center { get { return new Bitmap(1, 1); } }
    internal static Bitmap top_left { get { return new Bitmap(1, 1); } }
    internal static Bitmap top_right { get { return new Bitmap(1, 1); } }
    internal static Bitmap bg { get { return new Bitmap(1, 1); } }
  }
}
