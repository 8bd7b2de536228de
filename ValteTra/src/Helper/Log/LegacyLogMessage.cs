/*
 * Holds one log record, either a format line or an exception, and renders it as one text line with
 * timestamp, process and thread ids in hex, level and source. ToString catches formatting failures
 * and puts a description of the failure in place of the message, so a bad format string or bad
 * arguments yield text rather than an exception. An exception record combines the outer exception,
 * whose stack is extended by the trimmed ExceptionStackTrace, with its first inner exception only.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ValteTra.Core;

namespace ValteTra.Helper.Log
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;

    internal class LegacyLogMessage
    {
        internal enum MessageType
        {
            LogLine,
            Exception
        }

        public static readonly string TimeFormatString = "dd-MM-yy HH:mm:ss.fff";
        /// <summary>
        /// The encoder replaces characters it cannot encode with nothing, so the round trip in
        /// ToString drops them, for example unpaired surrogates.
        /// </summary>
        private static readonly System.Text.Encoding Utf8Encoder = System.Text.Encoding.GetEncoding("UTF-8", new System.Text.EncoderReplacementFallback(string.Empty), new System.Text.DecoderExceptionFallback());

        private string _exceptionStackTrace;

        public MessageType MsgType { get; set; }
        public LogLevel Level { get; set; }
        public string Format { get; set; }
        public object[] Args { get; set; }
        public Exception ExceptionObject { get; set; }
        public int ThreadId { get; set; }
        public DateTime Time { get; set; }
        public Type Source { get; set; }

        public string ExceptionStackTrace
        {
            get
            {
                return _exceptionStackTrace;
            }

            set
            {
                try
                {
                    // Splitting on the characters of NewLine treats \r and \n each as a separator,
                    // and the empty pieces are dropped. The first four remaining lines are then
                    // skipped, so a six-line trace keeps its last two. A null value throws inside
                    // the try, and null is stored.
                    string[] stackTrace = value.Split(Environment.NewLine.ToArray())
                        .Where(x => !String.IsNullOrEmpty(x))
                        .Skip(4)
                        .ToArray();
                    _exceptionStackTrace = string.Join(Environment.NewLine, stackTrace);
                }
                catch (Exception)
                {
                    _exceptionStackTrace = value;
                }
            }
        }

        public override string ToString()
        {
            string formatted = null;
            try
            {
                formatted = GetFormattedMessage();
            }
            catch (FormatException)
            {
                formatted = string.Format("Failed to format log message. Format: '{0}' Args supplied: '{1}'",
                    Format, Args == null ? "NULL ARGS" : Args.Length.ToString());
            }
            catch (Exception ex)
            {
                formatted = string.Format(
                    "Failed to format log message because of general exception. Type: '{0}', Message: '{1}', Stack: '{2}'",
                    ex.GetType().Name, ex.Message, ex.StackTrace);
            }

            if (string.IsNullOrEmpty(formatted))
                return string.Empty;

            // Source is dereferenced outside the try above, so it must be set before ToString is
            // called.
            string res = "[" + Time.ToString(LegacyLogMessage.TimeFormatString) + "]" + " [" + Process.GetCurrentProcess().Id.ToString("x") + ":" + ThreadId.ToString("x") + "]" + " [" + Level.ToString() + "] source: (" + Source.ToString() + ") message: ( " + formatted + " )" + "\r\n";
            res = Utf8Encoder.GetString(Utf8Encoder.GetBytes(res));
            return res;
        }

        private string GetFormattedMessage()
        {
            switch (MsgType)
            {
                case MessageType.LogLine:
                    // A non-empty Format with no Args is returned as it is, so its braces are not
                    // parsed and "a {0}" stays literal. Null Args throws here and ends in the
                    // general failure text.
                    return Format != string.Empty && Args.Length == 0 ? Format : string.Format(Format, Args);
                case MessageType.Exception:
                    string outerException = DumpExceptionInfo(ExceptionObject, true);
                    string innerException = ExceptionObject.InnerException == null ? string.Empty : DumpExceptionInfo(ExceptionObject.InnerException, false);
                    return string.Format("OUTER EXCEPTION: '{0}' INNER EXCEPTION: '{1}' END EXCEPTION", outerException, innerException);
            }

            return string.Empty;
        }

        private string DumpExceptionInfo(Exception e, bool includeCurrentStack = true)
        {
            return string.Format("Exception type: [{0}]\r\nException message: {1}Exception stack: {2}",
                e.GetType().Name, e.Message + Environment.NewLine, e.StackTrace + Environment.NewLine + (includeCurrentStack ? this.ExceptionStackTrace + Environment.NewLine : string.Empty));
        }
    }

    public class ManagedThreadViewer
    {
        public override string ToString()
        {
            return Thread.CurrentThread.ManagedThreadId.ToString("x");
        }
    }
}
