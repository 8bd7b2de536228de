/*
 * Turns an exception into a JSON string. It copies the type name, message, stack trace, inner
 * exception text and Data dictionary, together with an optional caller comment, into a flat
 * object, then serializes that object. ToJson is the extension-method entry point.
 */
using ValteTra.Helper;
using ValteTra.Helper.Log;
using System;
using System.Collections.Generic;

namespace RemediationCommon.Helper
{
  public class JException
  {
    public string ExceptionName { get; private set; }
    public string ExceptionMsg { get; private set; }
    public string ExceptionStack { get; private set; }
    public string ExceptionInnerEx { get; private set; }
    public string Comment { get; private set; }
    public System.Collections.IDictionary ExceptionData { get; private set; }

    public JException(Exception e, string comment)
    {
      ExceptionName = e.GetType().Name;
      ExceptionMsg = e.Message;
      ExceptionStack = e.StackTrace;
      // A missing inner exception becomes an empty string rather than null. When one exists, its
      // full ToString text is kept, including its own stack.
      ExceptionInnerEx = e.InnerException == null ? "" : e.InnerException.ToString();
      Comment = comment;
      ExceptionData = e.Data;
    }
    public override string ToString()
    {
      return ToString(false);
    }
    private string ToString(bool indent = false)
    {
      string result;
      // If serialization fails, the error is logged and result is returned as TrySerialize left
      // it, with no exception thrown.
      if (!JsonHelper.TrySerialize(this, out result, indent))
      {
        CallbackLogManager.Instance.ErrorFormat(typeof(JException), "Unable to serialize JException to Json");
      }
      return result;
    }
  }
  public static class ExceptionHelper
  {
    public static string ToJson(this Exception e, string comment = null)
    {
      return new JException(e,comment).ToString();
    }
  }
}
