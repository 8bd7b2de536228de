/*
 * Decides whether a file deletion or a process termination counts as a false positive, returning
 * true to mean excluded. The deletion check looks up the file's certificate subject name and
 * consults the exclusion list. Unless reputation is ignored, it then also accepts a whitelisted
 * MD5 or a trusted certificate. The termination check refuses the current process and PID 4, fills
 * in missing hashes, guards certain svchost instances, and then defers to the exclusion list's
 * termination check.
 */
using ValteTra.Helper;
using ValteTra.Helper.Log;
using FR.Entities.DTOs;
using RemediationCommon.Entities;
using RemediationCommon.Misc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RemediationCommon.Helper
{
  public class FalsePositiveHelper
  {
    static Type _source = typeof(FalsePositiveHelper);

    public static bool CheckFalsePositiveDeletion(string path, string md5, IEnumerable<string> hashes, bool ignoreReputation)
    {
      // hashes is enumerated here, so it must not be null.
      CallbackLogManager.Instance.DebugFormat(_source, "CheckFalsePositiveDeletion(path={0}, hashes={1}, ignoreReputation={2})", path, String.Join(",", hashes.ToArray()), ignoreReputation);

      // Stays empty when there is no certificate or its subject name is blank. The empty string is
      // then what the signer check receives.
      string subjectCommonName = string.Empty;
      CertificateResultDTO certificateInfo = FileReputationHelper.GetCertificateInfo(path);
      if (certificateInfo != null && !string.IsNullOrWhiteSpace(certificateInfo.SubjectCommonName))
      {
        subjectCommonName = certificateInfo.SubjectCommonName;
        CallbackLogManager.Instance.DebugFormat(_source, "FileReputationHelper - File {0} has the following certificate '{1}'", path, subjectCommonName);
      }

      bool isExcluded = ExclusionListHelper.Instance.IsDeleteFileExcluded(hashes: hashes, path: path, certificate: subjectCommonName);
      CallbackLogManager.Instance.DebugFormat(_source, "CheckFalsePositiveDeletion - IsDeleteFileExcluded={0} ", isExcluded);
      // Reputation is consulted only when no exclusion matched and ignoreReputation is false. It
      // uses md5 alone, while the exclusion check uses the whole hashes list.
      if (!isExcluded && !ignoreReputation)
      {
        isExcluded = FileReputationHelper.IsWhite(md5) || (certificateInfo != null && certificateInfo.IsTrusted);
        CallbackLogManager.Instance.DebugFormat(_source, "CheckFalsePositiveDeletion - IsFileWhiteOrTrusted={0} ", isExcluded);
      }
      return isExcluded;
    }

    public static bool CheckFalsePositiveTermination(string path, int pid, bool ignoreReputation, ref Entities.HashDetails hashDetails)
    {
      CallbackLogManager.Instance.DebugFormat(_source, "CheckFalsePositiveDeletion(path={0}, pid={1}, ignoreWhiteList={2})", path, pid, ignoreReputation);

      // Terminating this very process is refused by reporting it as excluded.
      if (pid == Process.GetCurrentProcess().Id)
      {
        CallbackLogManager.Instance.WarnFormat(_source, "Cannot kill process pid={0} (avoid killing myself)", pid);
        return true;
      }
      if (pid == 4) //PID 4 is the System process (http://msdn.microsoft.com/en-us/library/windows/desktop/ms811896.aspx)
      {
        CallbackLogManager.Instance.Warn(_source, "Cannot kill process pid=4 (avoid killing System process)");
        return true;
      }

      // With a null or empty path, hashes and subjectCommonName stay empty, and only the exclusion
      // check runs with those empty values.
      IEnumerable<string> hashes = new List<string>();
      string subjectCommonName = string.Empty;
      if (!string.IsNullOrEmpty(path)) 
      {
        // Hashes are recomputed only when MD5 or SHA1 is missing. Because hashDetails is passed by
        // ref, the caller gets the computed values back. If computing fails, hashes stay empty and
        // the checks go on.
        if (string.IsNullOrEmpty(hashDetails.Md5) || string.IsNullOrEmpty(hashDetails.Sha1))
        {
            if (HashDetailsHelper.TryGetHashDetails(path, ref hashDetails))
            {
              hashes = hashDetails.ToIEnumerableString();
            }
            else
            {
              CallbackLogManager.Instance.WarnFormat(_source, "Unable to get hash during KillProcess - path'{0}'", path);
            }
         }
        else
        {
          hashes = hashDetails.ToIEnumerableString();
        }
        CertificateResultDTO certificateInfo = FileReputationHelper.GetCertificateInfo(path);
        if (certificateInfo != null && !string.IsNullOrWhiteSpace(certificateInfo.SubjectCommonName))
        {
          subjectCommonName = certificateInfo.SubjectCommonName;
          CallbackLogManager.Instance.DebugFormat(_source, "FileReputationHelper - Process {0} has the following certificate '{1}'",path, subjectCommonName);
          // The guard applies only when the path contains "svchost" in any case and a signer name
          // was found. Example: the command line "svchost.exe -k DcomLaunch" splits on spaces into
          // three pieces. "DcomLaunch" equals dcomlaunch ignoring case, so with a good signer the
          // termination is refused.
          if (path.Contains("svchost", StringComparison.OrdinalIgnoreCase))
          {
            // GetProcessById throws ArgumentException when no process has this pid, and that
            // exception leaves this method.
            var process = Process.GetProcessById(pid);
            CallbackLogManager.Instance.Debug(_source, "checking svchost process");
            if (process != null)
            {
              string commandLine = process.GetProcessCommandLineArguments();
              if (!string.IsNullOrEmpty(commandLine))
              {
                var args = commandLine.Split(' ');
                bool argsContains = args.Any(arg => string.Compare(arg, "dcomlaunch", true) == 0 ||
                                                 string.Compare(arg, "RPCSS", true) == 0);
                CallbackLogManager.Instance.Debug(_source, string.Format("args received {0}, argsContains: {1}",commandLine, argsContains));
                if (argsContains && (FileReputationHelper.GetIsGoodSigner(subjectCommonName)))
                {
                  CallbackLogManager.Instance.Warn(_source, "Cannot kill svchost critical process");
                  return true;
                }
              }
            }
          }
        }
      }
       // Reached when no earlier guard returned. Hashes, path and signer name are checked against
       // exclusions marked to avoid termination.
       return ExclusionListHelper.Instance.IsTerminateProcessExcluded(hashes: hashes, path: path, certificate: subjectCommonName);
    }
  }
}
