/*
 * Holds the process-wide set of remediation exclusions and answers whether a file may be deleted
 * or a process terminated. UpdateExclusionList parses a policy XML, groups its entries by list
 * type, then rebuilds the set from each type plus built-in defaults. Every public method takes the
 * same lock, so no check runs while a rebuild is in progress. Checks try hashes first, then path
 * patterns, then the signer name, and stop at the first match. Termination checks use only
 * exclusions flagged to avoid terminating the process; deletion checks use all of them.
 */
using ValteTra.Entities;
using ValteTra.Helper;
using ValteTra.Helper.Log;
using RemediationCommon.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace RemediationCommon.Helper
{
  using DictType = Dictionary<EFRPolicyRemediationPolicyEntryListType, List<EFRPolicyRemediationPolicyEntryExcludedItem>>;

  public class ExclusionListHelper
  {
    static readonly Type _source = typeof(ExclusionListHelper);
    /// <summary>
    /// Guards both _serverItems and _exclusions; every public method locks on it.
    /// </summary>
    readonly object _lock = new object();

    /// <summary>
    /// The single shared instance; the constructor is private, so no other instance exists.
    /// </summary>
    public static readonly ExclusionListHelper Instance = new ExclusionListHelper();

    /// <summary>
    /// Policy entries from the last parsed policy, keyed by list type. This stays null until the
    /// first non-empty update, and FillExclusionList reads it without a null check.
    /// </summary>
    DictType _serverItems;

    /// <summary>
    /// Duplicates are collapsed by ExclusionComparer, so that comparer decides when two exclusions
    /// count as the same.
    /// </summary>
    internal HashSet<RemediationExclusion> _exclusions;

    private ExclusionListHelper()
    {
      _exclusions = new HashSet<RemediationExclusion>(new ValteTra.Entities.ExclusionComparer());
    }

    private void ClearExclusions()
    {
      _exclusions.Clear();
    }

    /// <summary>
    /// Copies one list type's entries into the set under the given exclusion type. An entry whose
    /// pattern matches everything, or is not a valid wildcard pattern, is logged and dropped. A
    /// list type absent from the policy adds nothing.
    /// </summary>
    private void FillExclusionList(EFRPolicyRemediationPolicyEntryListType policyType, ExclusionType exclusionType, RegexOptions options)
    {
      List<EFRPolicyRemediationPolicyEntryExcludedItem> items;
      if (_serverItems.TryGetValue(policyType, out items))
      {
        foreach (var item in items)
        {
          if (WildcardHelper.IsPatternMatchAll(item.Value) || !WildcardHelper.IsValidPattern(item.Value))
          {
            CallbackLogManager.Instance.WarnFormat(_source, "pattern '{0}' with type='{1}' and avoidTerminateProcess='{2}' is not valid and is not included",
                item.Value, policyType, item.AvoidTerminateProcess);
          }
          else
          {
            CallbackLogManager.Instance.DebugFormat(_source, "pattern '{0}' with type='{1}' and avoidTerminateProcess='{2}' is added to the exclusions",
                item.Value, policyType, item.AvoidTerminateProcess);
            _exclusions.Add(new RemediationExclusion(item.Value, item.AvoidTerminateProcess, exclusionType, options)); 
          }
        }
      }
    }

    public void UpdateExclusionList(string xmlExclusionPolicy, bool offlineMode = false)
    {
      lock (_lock)
      {
        try
        {
          // An empty or whitespace policy returns early and keeps the previous exclusions and
          // server items.
          if (StringHelper.IsNullOrWhiteSpace(xmlExclusionPolicy))
          {
            CallbackLogManager.Instance.Debug(_source, "Got empty exclusion policy");
            return;
          }

          var exclusionPolicyXmlNode = new XmlDocument();
          // Loading into XmlDocument first makes malformed XML throw here, before any state
          // changes. The OuterXml text is what the deserializer then reads.
          exclusionPolicyXmlNode.LoadXml(xmlExclusionPolicy);
          var remediationPolicy = XMLHelper.XMLDeserializeObject<EFRPolicyRemediationPolicy>(exclusionPolicyXmlNode.OuterXml);
          // ToDictionary throws if two lists share the same ListType. That ends the update through
          // the catch below, before the set is cleared.
          _serverItems = remediationPolicy.ExclusionList.ToDictionary(entry => entry.ListType, entry => entry.ExcludedItemList.ToList());

          // Clearing waits until parsing has succeeded, so a policy that fails to parse keeps the
          // old set.
          ClearExclusions();
          FillExclusionList(EFRPolicyRemediationPolicyEntryListType.MD5, ExclusionType.Hash, RegexOptions.IgnoreCase);
          // SHA1 entries are stored with the Hash type, as MD5 ones are, so both are matched by the
          // single hash check below.
          FillExclusionList(EFRPolicyRemediationPolicyEntryListType.SHA1, ExclusionType.Hash, RegexOptions.IgnoreCase);
          FillExclusionList(EFRPolicyRemediationPolicyEntryListType.Folder, ExclusionType.Folder, RegexOptions.IgnoreCase);
          FillExclusionList(EFRPolicyRemediationPolicyEntryListType.FileExtension, ExclusionType.FileExtension, RegexOptions.IgnoreCase);
          FillExclusionList(EFRPolicyRemediationPolicyEntryListType.File, ExclusionType.File, RegexOptions.IgnoreCase);
          // Certificate entries alone match case-sensitively, so a signer name must match in case.
          // Every other type ignores case.
          FillExclusionList(EFRPolicyRemediationPolicyEntryListType.Certificate, ExclusionType.SignerCertificate, RegexOptions.None);
          // Defaults are re-added on every rebuild because ClearExclusions removed them along with
          // the server entries.
          AddDefaultExclusions();
        }
        catch (Exception e)
        {
          CallbackLogManager.Instance.ErrorFormat(_source, "An exception occurred in UpdateExclusionList- Exception={0}", e.ToString());
          // Rethrown after logging, so the caller still sees the failure.
          throw;
        }
      }
    }

    /// <summary>
    /// Returns true at the first value that any eligible exclusion matches. With no values, such as
    /// an empty hash list, nothing is tried and the result is false.
    /// </summary>
    private bool MatchProcess(ExclusionType type, params string[] values)
    {
      foreach (var value in values)
      {
        // type may combine several flags; an exclusion is tried when its own type is among them
        // and it avoids terminating the process.
        foreach (var ex in _exclusions.Where(ex => type.HasFlag(ex.Type) && ex.AvoidTerminateProcess))
        {
          if (ex.Match(value).Success)
          {
            CallbackLogManager.Instance.DebugFormat(_source, "MatchProcess - pattern='{0}' with type='{1}' matches '{2}'", ex.Pattern, ex.Type, value);
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// A null hashes becomes empty, and path and certificate default to empty strings. Example: a
    /// default self-protection Folder exclusion has AvoidTerminateProcess false. It can therefore
    /// block a deletion, but this method skips it.
    /// </summary>
    public bool IsTerminateProcessExcluded(IEnumerable<string> hashes = null, string path = "", string certificate = "")
    {
      lock (_lock)
      {
        if (hashes == null)
        {
          hashes = Enumerable.Empty<string>();
        }

        if (MatchProcess(ExclusionType.Hash, hashes.ToArray()))
        {
          return true;
        }

        if (MatchProcess(ExclusionType.File | ExclusionType.Folder | ExclusionType.FileExtension, path))
        {
          return true;
        }

        if (MatchProcess(ExclusionType.SignerCertificate, certificate))
        {
          return true;
        }

        return false;
      }
    }

    /// <summary>
    /// Same search as MatchProcess, but without the AvoidTerminateProcess filter, so every
    /// exclusion of a requested type takes part.
    /// </summary>
    private bool MatchFile(ExclusionType type, params string[] values)
    {
      foreach (var value in values)
      {
        foreach (var ex in _exclusions.Where(ex => type.HasFlag(ex.Type)))
        {
          if (ex.Match(value).Success)
          {
            CallbackLogManager.Instance.DebugFormat(_source, "MatchFile - pattern='{0}' with type='{1}' matches '{2}'", ex.Pattern, ex.Type, value);
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Runs the same three checks in the same order as IsTerminateProcessExcluded, but through
    /// MatchFile.
    /// </summary>
    public bool IsDeleteFileExcluded(IEnumerable<string> hashes = null, string path = "", string certificate = "")
    {
      lock (_lock)
      {
        CallbackLogManager.Instance.DebugFormat(_source, "MatchFile - There are currently {0} matches", _exclusions.Count, 
          String.Join("", _exclusions.Select((RemediationExclusion exclusion) => exclusion.ToString())));

        if (hashes == null)
        {
          hashes = Enumerable.Empty<string>();
        }

        if (MatchFile(ExclusionType.Hash, hashes.ToArray()))
        {
          return true;
        }

        if (MatchFile(ExclusionType.File | ExclusionType.Folder | ExclusionType.FileExtension, path))
        {
          return true;
        }

        if (MatchFile(ExclusionType.SignerCertificate, certificate))
        {
          return true;
        }

        return false;
      }
    }

    /// <summary>
    /// Self-protection folders are added with AvoidTerminateProcess false, so they only guard
    /// against deletion. Self-protection files, the listed system executables and the fixed signer
    /// name are added with true, so they guard against both deletion and termination.
    /// </summary>
    internal void AddDefaultExclusions()
    {
      foreach (var folder in SelfProtectionHelper.SelfProtectionFolders)
      {
        _exclusions.Add(new RemediationExclusion(folder, false, ExclusionType.Folder, RegexOptions.IgnoreCase));
      }

      foreach (var file in SelfProtectionHelper.SelfProtectionFiles)
      {
        _exclusions.Add(new RemediationExclusion(file, true, ExclusionType.File, RegexOptions.IgnoreCase));
      }
      // Each path is built at call time from the System special folder and is added as a
      // case-insensitive File exclusion.
      _exclusions.Add(new RemediationExclusion(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "smss.exe"), true, ExclusionType.File, RegexOptions.IgnoreCase));
      _exclusions.Add(new RemediationExclusion(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "csrss.exe"), true, ExclusionType.File, RegexOptions.IgnoreCase));
      _exclusions.Add(new RemediationExclusion(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wininit.exe"), true, ExclusionType.File, RegexOptions.IgnoreCase));
      _exclusions.Add(new RemediationExclusion(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "services.exe"), true, ExclusionType.File, RegexOptions.IgnoreCase));
      _exclusions.Add(new RemediationExclusion(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "lsass.exe"), true, ExclusionType.File, RegexOptions.IgnoreCase));
      _exclusions.Add(new RemediationExclusion(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "logonui.exe"), true, ExclusionType.File, RegexOptions.IgnoreCase));
      _exclusions.Add(new RemediationExclusion(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "winlogon.exe"), true, ExclusionType.File, RegexOptions.IgnoreCase));
      _exclusions.Add(new RemediationExclusion(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "lsm.exe"), true, ExclusionType.File, RegexOptions.IgnoreCase));

      _exclusions.Add(new RemediationExclusion("WeldeVel Software Technologies Ltd.", true, ExclusionType.SignerCertificate, RegexOptions.None));
    }
  }
}
