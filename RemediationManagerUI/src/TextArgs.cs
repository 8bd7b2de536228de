/*
 * Event data carrying one text that is set once in the constructor.
 */
using System;

namespace RemediationManagerUI
{
  public class TextArgs : EventArgs
  {
    public TextArgs(string text)
    {
      Text = text;
    }

    public string Text { get; private set; }
  }
}
