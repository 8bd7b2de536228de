/*
 * Summarizes remediation requests per incident and posts the summary as telemetry.
 * CalculateAndSend groups requests by incident ID. Only for incidents with more than
 * REQUEST_THRESHOLD requests, it builds an IncidentStats holding the session span and separate
 * quarantine and termination breakdowns. The stats are serialized to JSON, split across fixed
 * telemetry fields and posted asynchronously.
 */
using ValteTra.Helper;
using ValteTra.Helper.Log;
using RemediationCommon.Misc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Telemetry;

namespace RemediationCommon.Telemetry
{
  public static class StatisticsSender
  {
    static Type _source = typeof(StatisticsSender);
    /// <summary>
    /// The count must exceed this value, so an incident with exactly 10 requests sends nothing.
    /// </summary>
    const int REQUEST_THRESHOLD = 10;

    public class RequestInfo
    {
      public RemediationServiceContractLib.Request Request;
      public string IncidentId;
      public string FilePath;
    }

    class RequestTypeInfo
    {
      public int RequestCount;
      public int DuplicateRequestCount;
      public List<RequestDetails> RequestInfo;

      public RequestTypeInfo()
      {
        this.RequestInfo = new List<RequestDetails>();
      }
    }

    class IncidentStats
    {
      public string IncidentId;
      public long SessionTime;
      public int TotalRequests;
      public RequestTypeInfo QuarantineRequests;
      public RequestTypeInfo TerminationRequests;

      public IncidentStats()
      {
        QuarantineRequests = new RequestTypeInfo();
        TerminationRequests = new RequestTypeInfo();
      }
    }

    /// <summary>
    /// RT, ST and CT receive a request's ReceivedTime, DateTime and CompletedTime as Unix
    /// milliseconds, or 0 when missing. FN receives only the file name, without its folder.
    /// </summary>
    struct RequestDetails
    {
      public long RT;
      public long ST;
      public long CT;
      public string FN;
    }
    public static void CalculateAndSend(IEnumerable<RequestInfo> requests)
    {
      var groups = requests.GroupBy(request => request.IncidentId);
      foreach (var group in groups.Where(r => r.Count() > REQUEST_THRESHOLD))
      {
        var incident = new IncidentStats();
        incident.IncidentId = group.FirstOrDefault().IncidentId;
        incident.TotalRequests = group.Count();
        // The span runs from the earliest ReceivedTime to the latest CompletedTime. Min and Max
        // skip null times, and the seconds are truncated by the cast. Example: first received at
        // 10:00:00 and last completed at 10:02:30.9 gives 150.
        var min = group.Min(r => r.Request.ReceivedTime);
        var max = group.Max(r => r.Request.CompletedTime);
        incident.SessionTime = (long)((max - min).Value.TotalSeconds);

        var quarantine = group.Where(r => r.Request.Type == RemediationServiceContractLib.RequestType.Quarantine);
        AddRequestDetails(incident.QuarantineRequests,quarantine);
        var terminate = group.Where(r => r.Request.Type == RemediationServiceContractLib.RequestType.Terminate);
        AddRequestDetails(incident.TerminationRequests,terminate);
        SendTelemetry(incident);
      }
    }

    private static void AddRequestDetails(RequestTypeInfo stats, IEnumerable<RequestInfo> requests)
    {
      stats.RequestCount = requests.Count();

      // This counts distinct normalized paths that occur more than once, not the extra requests.
      // Three requests for one file add 1. Paths differing only in case or a trailing backslash
      // count as the same file.
      stats.DuplicateRequestCount = requests.GroupBy(r => NormalizePath(r.FilePath))
        .Where(g => g.Count() > 1).Count();

      foreach (var r in requests)
      {
        stats.RequestInfo.Add(new RequestDetails()
        {
          RT = SafeGetTime(r.Request.ReceivedTime),
          ST = SafeGetTime(r.Request.DateTime),
          CT = SafeGetTime(r.Request.CompletedTime),
          FN = Path.GetFileName(r.FilePath)
        });
      }
    }

    private static string NormalizePath(string path)
    {
      if (string.IsNullOrEmpty(path)) return "";
      // GetFullPath resolves a relative path against the current directory before the trailing
      // backslash is trimmed and the text lowercased.
      return Path.GetFullPath(path).TrimEnd('\\').ToLower();
    }

    private static long SafeGetTime(DateTime? time)
    {
      if (time == null) return 0;
      return time.Value.ToUnixTimeInMilliseconds();
    }

    private static void SendTelemetry(IncidentStats incident)
    {
      string data;
      if (JsonHelper.TrySerialize(incident, out data))
      {
        // Only the first seven pieces are placed, into five string fields and two metadata fields.
        // Any pieces beyond the seventh are not sent.
        var splitData = EPTelemetry.Instance.SplitData(data);
        var telemetryData = new TelemetryData(TelemetryStatistics.IncidentStats)
        {
          strField6 = splitData.SafeElementAt(0),
          strField7 = splitData.SafeElementAt(1),
          strField8 = splitData.SafeElementAt(2),
          strField9 = splitData.SafeElementAt(3),
          strField10 = splitData.SafeElementAt(4),
          metaData1 = splitData.SafeElementAt(5),
          metaData2 = splitData.SafeElementAt(6),
        };
        // The post is not awaited, so the debug log line runs right after it starts.
        EPTelemetry.Instance.PostTelemetryAsync(telemetryData);
        CallbackLogManager.Instance.DebugFormat(_source, "Telemetry data {0}", telemetryData);
      }
      else
      {
        CallbackLogManager.Instance.WarnFormat(_source, "Could not serialize statistics data");
      }
    }
  }
}
