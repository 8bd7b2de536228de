/*
 * Exposes reputation lookups for file hashes, URLs and IP addresses, plus checks on the
 * Authenticode certificate of a file. It does not decide reputations itself: it validates input,
 * delegates to FileReputation, URLReputation, IPReputation and the certificate helpers, and logs
 * and tags the results. File lookups can go through a short-lived in-process memory cache. Batched
 * URL and IP lookups run in parallel under one shared time budget. The string-returning wrappers
 * at the end feed the same paths and serialize the result DTOs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Cryptography.X509Certificates;
using ReputationProvider.Entities.Core;
using ReputationProvider.Core;
using ValteTra.Helper;
using ValteTra.Helper.FailureHandling;
using System.Diagnostics;
using ReputationProvider.Common.Helper;
using FR.Entities.DTOs;
using Telemetry;
using ValteTra.NativeCode;
using RepContext = Entities.Context;
using ValteTra.Helper.Log;
using FR.Entities.RequestData;
using EPNetAssemblyResolver;
using FR.WAL;
using TelemetryTypes = FR.Entities.Telemetry.TelemetryTypes;
using TC = ReputationProvider.Entities.TC;

namespace FRService.Library
{
  /// <summary>
  /// Instances hold no per-request state apart from the optional cache, so one instance can serve
  /// parallel calls; every public lookup starts by calling RequestIDGenerator.GenerateId.
  /// </summary>
  public class FRService : IFRService
  {
    #region Members

    //Add assemblies to the custom resolver paths
    static FRService()
    {
      // The static constructor runs before the first use of the type, so these resolver
      // directories are registered before any member needs assemblies from them.
      AssemblyResolver.AddDirectory(EPNetAssemblyResolver.Paths.TPCommonDirectory);
      AssemblyResolver.AddDirectory(EPNetAssemblyResolver.Paths.SQLiteLibraryPath);
      // With a debugger attached, the crash handler is left out, so unhandled exceptions reach the
      // debugger instead of the crash-reporting path.
      if (!Debugger.IsAttached)
      {
        AppDomain.CurrentDomain.UnhandledException += OnCurrentDomain_UnhandledException;
      }
    }

    /// <summary>
    /// Used as the logger source argument in every log call of this class, including those from
    /// static members.
    /// </summary>
    private static readonly Type _source = typeof(FRService);

    public const string InstallDirRegistryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\WeldeVel\Endpoint Security\Reputation";

    public const string InstallDirRegistryName = "InstallDir";

    /// <summary>
    /// A resource in a batched lookup is queried only if more than this many milliseconds of the
    /// total budget remain; no check applies when no budget is given.
    /// </summary>
    public const int RequestTimeoutThreshold = 5000;
    /// <summary>
    /// Cache using the caching mechanism from the .NET framework, uses own memory space
    /// </summary>
    private ObjectCache _memCache = null;
    /// <summary>
    /// Stays false unless the bool constructor is passed true, so the parameterless constructor
    /// never caches.
    /// </summary>
    private bool _cacheEnabled = false;
    /// <summary>
    /// Absolute expiration: an entry stored at 12:00:00 stops being returned at 12:00:02, no matter
    /// how often it is read.
    /// </summary>
    private const int CachedRecordLifetime = 2; //In seconds

    #endregion Members

    #region Constructors

    /// <summary>
    /// Sets the TLS mode and touches the telemetry singleton, so both are ready before any lookup.
    /// The cache-enabling constructor chains to this one.
    /// </summary>
    public FRService()
    {
      TLSHelper.SetTlsMode();
      var telemetryObj = EPTelemetry.Instance; // Initialize Telemetry sending mechanism
    }


    /// <summary>
    /// MemoryCache.Default is shared by the whole process, so entries keyed by hash are visible to
    /// every FRService instance that has caching enabled.
    /// </summary>
    public FRService(bool enableCache) : this()
    {
      if (enableCache)
      {
        _cacheEnabled = true;
        _memCache = MemoryCache.Default;
      }
    }

    #endregion Constructors


    /// <summary>
    /// Hands the crash to the helper together with the data folder and application name, then logs
    /// it with the crash telemetry type.
    /// </summary>
    private static void OnCurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      // handle unhandled exception
      UnhandledExceptionHelper.HandleUnhandledException(e, Constants.DataDirectory, Constants.ApplicationName);

      CallbackLogManager.Instance.ErrorUnhandled(_source, string.Format("Unhandled exception occurred in {0}", Constants.ApplicationName), e, TelemetryTypes.ReputationCrash);
    }

    #region File Reputation

    /// <summary>
    /// Checks the memory cache first, optionally computes an ssdeep fuzzy hash of the backed-up
    /// file, then asks FileReputation. Only Present results are cached. Any exception is logged
    /// with the hash attached and the method returns whatever reputation already holds, which is
    /// null if the failure came before it was assigned.
    /// </summary>
    public FileReputationInfoDTO GetFileReputation(string hash, FileRequestData requestData = null)
    {
      RequestIDGenerator.GenerateId();

      FileReputationInfoDTO reputation = null;
      var ctx = new RepContext.ReputationContext()
      {
        FileRequestData = requestData
      };

      try
      {
        CallbackLogManager.Instance.DebugFormat(_source, "GetFileReputation(hash='{0}')", hash);

        // memory cache first
        reputation = GetCachedReputation(hash);
        // A cache hit returns at once, so no ssdeep is computed and requestData has no effect; the
        // cache key is the hash alone.
        if (reputation != null)
        {
          CallbackLogManager.Instance.DebugFormat(_source, "GetFileReputation from local cache(hash='{0}') - ReputationInfo={1}", hash, reputation);
          return reputation;
        }

        // Calculate ssdeep in case of an unknown result
        if(requestData != null && requestData.SsdeepEnabled)
        {
          // The path may be null; in that case GetSsdeep returns null and the lookup runs without
          // fuzzy-hash context.
          ctx.Ssdeep = GetSsdeep(requestData?.FileInfo?.BackupPath);
        }

        // The context carries the request data and any ssdeep value into the provider query.
        reputation = FileReputation.GetFileReputation(hash, ctx);

        //Add Ssdeep to the results if calculated
        if(ctx.Ssdeep != null)
        {
          // Copies the fuzzy hash onto the result, so callers get it even when the hash came back
          // unknown.
          reputation.Ssdeep = ctx.Ssdeep.ssdeep_hash;
        }

        if (reputation.ResponseCode == ResponseCode.NotPresent)
        {
          CallbackLogManager.Instance.DebugFormat(_source, "GetFileReputation(hash='{0}') - Unable to find hash in file scan providers", hash);
        }
        else if (reputation.ResponseCode == ResponseCode.FatalError)
        {
          CallbackLogManager.Instance.ErrorFormat(_source, "GetFileReputation(hash='{0}') - A fatal error occured while trying to find hash in file scan providers", hash);
        }

        CallbackLogManager.Instance.DebugFormat(_source, "GetFileReputation(hash='{0}') - ReputationInfo={1}", hash, reputation);

        // NotPresent, FatalError and other codes are never cached, so the next call queries the
        // providers again.
        if (reputation.ResponseCode == ResponseCode.Present)
        {
          SetCachedReputation(hash, reputation);
        }
      }
      catch (Exception e)
      {
        // Attaches the hash to the exception data so the logged error identifies the failing
        // request.
        e.Data["hash"] = hash;
        LogHelper.LogError(_source, "GetFileReputation Exception", e, TelemetryTypes.ReputationException);
      }

      return reputation;
    }

    /// <summary>
    /// Returns null when the path is null or when the native hashing or parsing throws, so callers
    /// only ever see a fully filled context or nothing.
    /// </summary>
    private RepContext.SsdeepContext GetSsdeep(string path)
    {
      RepContext.SsdeepContext ctx = null;

      if(path != null)
      {
        ctx = new RepContext.SsdeepContext();

        // The native function writes a NUL-terminated string into this caller-owned buffer of
        // FUZZY_MAX_RESULT bytes.
        byte[] result = new byte[NativeSsdeep.FUZZY_MAX_RESULT];

        try
        {
          NativeSsdeep.fuzzy_hash_filename(path, result);
          // The native int return value is not checked; a failure shows up only through the
          // parsing below.
          var hash = System.Text.Encoding.Default.GetString(result);
          // Keeps the text before the first NUL. If the buffer has no NUL, IndexOf gives -1,
          // Substring throws, and the catch returns null.
          ctx.ssdeep_hash = hash.Substring(0, hash.IndexOf('\0'));
          // The block size is the number before the first colon: for "96:abc:def" it parses 96. A
          // missing colon or a non-numeric prefix throws and ends in null.
          ctx.ssdeep_block_size = int.Parse(ctx.ssdeep_hash.Substring(0, ctx.ssdeep_hash.IndexOf(":")));
        }
        catch(Exception )
        {
          ctx = null;
        }
      }

      return ctx;
    }

    /// <summary>
    /// Returns null when caching is off, on a miss, when the stored object is of another type, or
    /// when the cache throws. A cache fault is logged only at debug level and never fails the
    /// lookup.
    /// </summary>
    private FileReputationInfoDTO GetCachedReputation(string hash)
    {
      FileReputationInfoDTO reputation = null;

      if (_cacheEnabled && _memCache != null)
      {
        CallbackLogManager.Instance.DebugFormat(_source, "Trying to get memory cache for hash='{0}'", hash);
        try
        {
          reputation = _memCache.Get(hash) as FileReputationInfoDTO;
        }
        catch (Exception e)
        {
          CallbackLogManager.Instance.DebugFormat(_source, "Exception occured with reputation memory cache: {0}", e.Message);
        }
      }

      return reputation;
    }

    /// <summary>
    /// Overwrites any existing entry for the same hash and restarts its lifetime; cache errors are
    /// logged at debug level and ignored.
    /// </summary>
    private void SetCachedReputation(string hash, FileReputationInfoDTO info)
    {
      if (_cacheEnabled && _memCache != null)
      {
        try
        {
          _memCache.Set(hash, info, DateTimeOffset.Now.AddSeconds(CachedRecordLifetime));
        }
        catch (Exception e)
        {
          CallbackLogManager.Instance.DebugFormat(_source, "Exception occured with reputation memory cache: {0}", e.Message);
        }
      }
    }

    #endregion File Reputation

    #region URL Reputation

    public URLReputationInfoDTO GetURLReputation(string url, URLRequestData requestData = null)
    {
      var reputations = GetURLReputationListInternal(new string[] { url }, null, requestData);
      // When the input URL is malformed, the returned entry carries InvalidInput instead of a
      // network result.
      return reputations.FirstOrDefault();
    }

    /// <summary>
    /// Wraps the single address in a one-element batch with no time budget, so the lookup always
    /// runs when the input is valid.
    /// </summary>
    public IPReputationInfoDTO GetIPReputation(string ip)
    {
      var reputations = GetIPReputationListInternal(new string[] { ip }, null);
      return reputations.FirstOrDefault();
    }

    /// <summary>
    /// The budget covers the whole batch, not each item: items that start after it has nearly run
    /// out are skipped.
    /// </summary>
    public IEnumerable<URLReputationInfoDTO> GetURLReputationList(IEnumerable<string> urls, int totalTimeoutMilliseconds)
    {
      return GetURLReputationListInternal(urls, totalTimeoutMilliseconds);
    }

    public IEnumerable<IPReputationInfoDTO> GetIPReputationList(IEnumerable<string> ips, int totalTimeoutMilliseconds)
    {
      return GetIPReputationListInternal(ips, totalTimeoutMilliseconds);
    }

    /// <summary>
    /// Retrieving URL reputation information.
    /// Will try to query all providers ("All play model") until we will collect new decisive information about this resource.
    /// Decisive means that we believe that we that information as it is the permanent reputation. 
    /// Until a decisive decision is recieved we will return the most "severe" answers.
    /// </summary>
    /// <param name="urls"></param>
    /// <param name="totalTimeoutMilliseconds">timeout per resource event if multi-scan</param>
    /// <returns> PLEASE NOTE - this function does NOT follow the Teaspoon rule!!!</returns>
    private IEnumerable<URLReputationInfoDTO> GetURLReputationListInternal(IEnumerable<string> urls, int? totalTimeoutMilliseconds, URLRequestData requestData = null)
    {
      // One request ID is generated for the whole batch, not one per URL.
      RequestIDGenerator.GenerateId();

      // A concurrent bag lets the parallel loop below share the entries. Its enumeration order is
      // not the input order, so callers must match results by Resource, not by position.
      ConcurrentBag<URLReputationInfoDTO> repsInfo = new ConcurrentBag<URLReputationInfoDTO>();
      // A single context object is shared by every parallel URL query in this batch.
      var ctx = new RepContext.ReputationContext()
      {
        URLRequestData = requestData
      };
      CallbackLogManager.Instance.DebugFormat(_source, "GetURLReputation called with " + (totalTimeoutMilliseconds.HasValue ? "timeout {0}" : "default timeout"), totalTimeoutMilliseconds);

      // initiate result values
      if (urls != null)
      {
        // Every input gets an entry, including malformed and duplicate ones; a null sequence gives
        // an empty result.
        foreach (string url in urls)
        {
          URLReputationInfoDTO repInfo = new URLReputationInfoDTO(url);

          //Weed out irrelevant URLs
          if(!Uri.IsWellFormedUriString(url, UriKind.Absolute))
          {
            repInfo.ResponseCode = ResponseCode.InvalidInput;            
          }

          repsInfo.Add(repInfo);
        }
      }
      // The budget starts after validation, so the time spent building entries is not counted.
      DateTime start = DateTime.Now;

      // Do the scanning in parallel
      Parallel.ForEach(repsInfo, (rep) =>
      {
        // Nullable arithmetic: with no budget this stays null. Example: with a budget of 12000 and
        // 8000 ms elapsed, 4000 remains, which is not above 5000, so the entry is skipped.
        var restOfTimeoutMilliseconds = (totalTimeoutMilliseconds - (int)((DateTime.Now - start).TotalMilliseconds));

        // Skipped entries are still returned, with whatever response code they had when they were
        // created.
        if (!restOfTimeoutMilliseconds.HasValue || restOfTimeoutMilliseconds > RequestTimeoutThreshold)
        {
          // If we already sure, skip scanning
          if (rep.ResponseCode != ResponseCode.InvalidInput)
          {
            try
            {
              CallbackLogManager.Instance.DebugFormat(_source, "Checking {0} , timeout: {1}", rep.Resource, restOfTimeoutMilliseconds);
              // Event if we have some extra significant info, we would like to try to query all providers, for the "decisive" card
              // This is our "All play" model - believe us, this is for your own good :)
              rep.Assign(URLReputation.GetURLReputation(rep.Resource, restOfTimeoutMilliseconds, ctx));
            }
            catch (Exception e)
            {
              CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred in GetURLReputation {0}", e.ToString());
              // A failure on one URL marks only that entry; the other parallel queries continue.
              rep.ResponseCode = ResponseCode.FatalError;
            }
          }
        }
      });

      // Returns once every parallel iteration has finished, since Parallel.ForEach blocks until
      // then.
      return repsInfo;
    }


    /// <summary>
    /// Same flow as the URL batch, but it passes no request context and uses its own address
    /// validation.
    /// </summary>
    private IEnumerable<IPReputationInfoDTO> GetIPReputationListInternal(IEnumerable<string> ips, int? totalTimeoutMilliseconds)
    {
      RequestIDGenerator.GenerateId();

      ConcurrentBag<IPReputationInfoDTO> repsInfo = new ConcurrentBag<IPReputationInfoDTO>();      
      CallbackLogManager.Instance.DebugFormat(_source, "GetReputation called with " + (totalTimeoutMilliseconds.HasValue ? "timeout {0}" : "default timeout"), totalTimeoutMilliseconds);

      // initiate result values
      if (ips != null)
      {
        foreach (string ip in ips)
        {
          IPReputationInfoDTO repInfo = new IPReputationInfoDTO(ip);

          //Weed out irrelevant IP addresses
          System.Net.IPAddress address;
          if (ip.Split('.').Length != 4 || !System.Net.IPAddress.TryParse(ip, out address))
          {
            repInfo.ResponseCode = ResponseCode.InvalidInput;
          }

          repsInfo.Add(repInfo);
        }
      }
      DateTime start = DateTime.Now;

      // Do the scanning in parallel
      Parallel.ForEach(repsInfo, (rep) =>
      {
        // As in the URL batch: null when no budget is given, otherwise the milliseconds left of
        // the shared budget.
        var restOfTimeoutMilliseconds = (totalTimeoutMilliseconds - (int)((DateTime.Now - start).TotalMilliseconds));

        if (!restOfTimeoutMilliseconds.HasValue || restOfTimeoutMilliseconds > RequestTimeoutThreshold)
        {
          // If we already sure, skip scanning
          if (rep.ResponseCode != ResponseCode.InvalidInput)
          {
            try
            {
              CallbackLogManager.Instance.DebugFormat(_source, "Checking {0} , timeout: {1}", rep.Resource, restOfTimeoutMilliseconds);
              // Event if we have some extra significant info, we would like to try to query all providers, for the "decisive" card
              // This is our "All play" model - believe us, this is for your own good :)
              rep.Assign(IPReputation.GetIPReputation(rep.Resource, restOfTimeoutMilliseconds));
            }
            catch (Exception e)
            {
              CallbackLogManager.Instance.ErrorFormat(_source, "Exception occurred in GetReputation {0}", e.ToString());
              rep.ResponseCode = ResponseCode.FatalError;
            }
          }
        }
      });

      // Entries come back in bag order, not input order.
      return repsInfo;
    }

    #endregion URL Reputation

    #region Public static methods

    /// <summary>
    /// Runs a full GetFileReputation, so the cache and a new request ID apply, then applies the
    /// rule of the overload below.
    /// </summary>
    public bool IsWhite(string hash)
    {
      bool bRes = false;

      CallbackLogManager.Instance.DebugFormat(_source, "IsWhite(hash='{0}')", hash);

      FileReputationInfoDTO reputationInfo = GetFileReputation(hash);
      bRes = IsWhite(reputationInfo);

      CallbackLogManager.Instance.DebugFormat(_source, "IsWhite(hash='{0}') - result={1}", hash, bRes);

      return bRes;
    }

    /// <summary>
    /// True only for a Present result classified Benign with High or Medium confidence. A null DTO
    /// or any other confidence gives false.
    /// </summary>
    public bool IsWhite(FileReputationInfoDTO reputationInfo)
    {
      // Add HASH to whitelist
      if (reputationInfo != null && reputationInfo.ResponseCode == ResponseCode.Present &&
          reputationInfo.Classification == TC.Enum.FileClassification.Benign &&
          (reputationInfo.Confidence == TC.Enum.Confidence.High ||
            reputationInfo.Confidence == TC.Enum.Confidence.Medium))
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Goes straight to FileReputation with no cache, context or exception handling.
    /// </summary>
    public string GetFileReputationRaw(string hash)
    {
      return FileReputation.GetFileReputationRaw(hash);
    }

    /// <summary>
    /// Verifies the embedded signature, builds the certificate chain, and looks up the signer in
    /// the local certificate repository, optionally walking the signer chain. Flags from each step
    /// are added to the result. Any exception is logged with the path attached, and the result
    /// built so far is still returned.
    /// </summary>
    public CertificateResultDTO GetCerticateInfo(string file, bool withParents = false)
    {
      // Updating to correct WOW
      using (WowHelper vwh = new WowHelper(file))
      {
        CertificateResultDTO res = new CertificateResultDTO(file);

        try
        {
          // We don't expect NotTimeValid, OfflineRevocation, RevocationStatusUnknown but it happens
          X509ChainStatusFlags allowedFlags = X509ChainStatusFlags.NotTimeValid | X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation;

          CallbackLogManager.Instance.DebugFormat(_source, "GetCerticateInfo | file='{0}'", res.FilePath);

          // A missing file returns only the FileNotFound flag, without any signature checks.
          if (!System.IO.File.Exists(file))
          {
            res = new CertificateResultDTO(file);
            res.AddProcessFlag(FR.Entities.Enum.CertificateProcessFlags.FileNotFound);
            return res;
          }

          // Check embeded signature
          WinVerifyTrustResult embeddedResult = CertificateHelper.VerifyEmbeddedSignature(file);

          // When no certificate object can be read, the else branch falls back to the signer name
          // alone.
          var cert = CertificateHelper.GetCertificate(file);

          if (cert != null)
          {
            // Get name string of certificate
            string subject = cert.GetNameInfo(X509NameType.SimpleName, false);
            res.SubjectCommonName = subject;


            // Only the withParents path fills SignerChain, which the repository walk below needs.
            if (withParents)
            {
              res.ChainStatusFlags = CertificateHelper.BuildChainWithSignerList(cert, out res.SignerChain);
            }
            else
            {
              res.ChainStatusFlags = CertificateHelper.BuildChain(cert);
            }

            // store WinVerifyTrust result in case we will need it
            res.WinVerifyTrustResult = embeddedResult;

            //Verify signing of the file, ignore chain errors and embedded signature policy errors (Vista .MAC file signature on Windows XP.)
            if (embeddedResult == WinVerifyTrustResult.Success && CertificateHelper.ValidateByIgnoringFlags(res.ChainStatusFlags.Value, allowedFlags))
            {
              // Verified requires WinVerifyTrust success and a chain whose only faults are among
              // the allowed flags; otherwise the category is forced to Unknown and no repository
              // lookup is made.
              res.AddProcessFlag(FR.Entities.Enum.CertificateProcessFlags.Verified);

              // get certificate info from file
              var certificateInfo = GetCertificateDBInfo(file, subject, cert.GetCertHashString());

              // If the specific file is not trusted and chains are being verified, verify chains 
              if (withParents && res.SignerChain != null && certificateInfo.Item1 == FR.Entities.Enum.CertificateProcessFlags.SubjectNameNotFoundLocalData  && certificateInfo.Item2 == FR.Entities.Enum.CertificateCategory.Unknown)
              {
                // The walk happens only when the leaf certificate was both not found and
                // uncategorized.
                CallbackLogManager.Instance.Debug(_source, $"Specific file {res.FilePath} isn't trusted, checking chain");
                foreach(var signer in res.SignerChain)
                {
                  // Each signer's name and second tuple value are passed as the subject name and
                  // thumbprint.
                  certificateInfo = GetCertificateDBInfo(file, signer.Item1, signer.Item2);
                  
                  //Found trusted signer, finish
                  if(certificateInfo.Item1 != FR.Entities.Enum.CertificateProcessFlags.SubjectNameNotFoundLocalData || certificateInfo.Item2 != FR.Entities.Enum.CertificateCategory.Unknown)
                  {
                    CallbackLogManager.Instance.Debug(_source, $"Found trusted signer in the chain - {signer.Item1}.");
                    // The first signer whose lookup is found or categorized wins. If none matches,
                    // certificateInfo holds the last signer's negative result.
                    break;
                  }
                }
              }

              // The repository flag is added on top of Verified, and the category replaces the
              // default.
              res.AddProcessFlag(certificateInfo.Item1);
              res.Category = certificateInfo.Item2;
            }
            else
            {
              res.Category = FR.Entities.Enum.CertificateCategory.Unknown;
            }
          }
          else
          {
            // Get signer common name
            string signer = CertificateHelper.GetFileSigner(file);
            // A signer name without a certificate object is treated as verified but not found
            // locally, and the repository result is then added on top.
            if (!signer.IsNullOrWhiteSpace())
            {
              res.AddProcessFlag(FR.Entities.Enum.CertificateProcessFlags.Verified | FR.Entities.Enum.CertificateProcessFlags.SubjectNameNotFoundLocalData);

              res.SubjectCommonName = signer;

              // get certificate info from file
              var certificateInfo = GetCertificateDBInfo(file, signer, null);
              res.AddProcessFlag(certificateInfo.Item1);
              res.Category = certificateInfo.Item2;
            }
            else
            {
              // With no certificate and no signer name, the file is treated as unsigned;
              // ProcessFlags may still be null at this point, so the flag is set directly instead
              // of OR-ed.
              CallbackLogManager.Instance.DebugFormat(_source, "GetCerticateInfo | file='{0}' | The file is not signed", file);
              // No signature
              res.ProcessFlags = res.ProcessFlags != null ? (res.ProcessFlags | FR.Entities.Enum.CertificateProcessFlags.NotSigned) : FR.Entities.Enum.CertificateProcessFlags.NotSigned;
            }
          }

          // IsTrusted is evaluated on the flags and category gathered above, and the Trusted flag
          // is added so the serialized result reflects it.
          if (res.IsTrusted)
          {
            res.AddProcessFlag(FR.Entities.Enum.CertificateProcessFlags.Trusted);
          }
        }
        catch (Exception e)
        {
          // The exception keeps the path in its data for the logged error; the partly filled
          // result is still returned.
          e.Data["filepath"] = file;
          LogHelper.LogError(_source, "GetCerticateInfo Exception", e, TelemetryTypes.ReputationException);
        }

        CallbackLogManager.Instance.DebugFormat(_source, "GetCerticateInfo | file='{0}' | CerticateInfo='{1}'", file, res);
        return res;
      }
    }

    /// <summary>
    /// Returns the lookup flag and category for a signer, passing the file path and thumbprint when
    /// they are known.
    /// </summary>
    private static Tuple<FR.Entities.Enum.CertificateProcessFlags, FR.Entities.Enum.CertificateCategory> GetCertificateDBInfo(string file, string subjectCommonName, string thumbprint)
    {
      return FR.DAL.DTOs.ElteTecCertificateRepository.FindCertificates(subjectCommonName, file, thumbprint);
    }

    /// <summary>
    /// gets the certificate and returns true if is trusted
    /// </summary>
    public bool HasTrustedCertificate(string filepath, bool includeParents = false)
    {
      // Runs the full certificate check, including flag bookkeeping and logging.
      CertificateResultDTO certificateInfo = GetCerticateInfo(filepath, includeParents);
      return certificateInfo.IsTrusted;
    }

    public FR.Entities.Enum.CertificateCategory GetSignerCategory(string signerName)
    {
      // Looks up by name only, with no file and no thumbprint.
      var certificateInfo = GetCertificateDBInfo(null, signerName, null);
      return certificateInfo.Item2;
    }

    /// <summary>
    /// Returns true only when the file's root certificate uses an ECC key whose public key matches
    /// a current-user root-store certificate but whose ECC parameters differ from it.
    /// </summary>
    public bool HasECCSpoofedCertificate(string filepath)
    {
      var cert = CertificateHelper.GetRootCertificate(filepath);

      // Check if extended certificate is of the unsupported ECC version
      if (cert?.PublicKey?.EncodedParameters?.Oid?.FriendlyName != "ECC")
      {
        // Covers non-ECC keys, unsigned files, and any null along the chain of properties.
        return false;
      }

      // The stopwatch only feeds the debug timing log below.
      var sw = new Stopwatch();
      sw.Start();
      
      // Raw key bytes and parameter bytes are compared separately: the key decides whether a store
      // entry matches, and the parameters decide whether that match is a spoof.
      byte[] publicKey = cert.PublicKey.EncodedKeyValue.RawData;
      byte[] publicKeyEccParams = cert.PublicKey.EncodedParameters.RawData;
      bool eccVuln = false;

      // Impersonation is active while the current-user root store is opened and read.
      using (new ImpersonatorHelper()) // Avoid access denied on some scanning jobs
      {
        // Check if local root store has a certificate with the same public key but different ECC parameters
        X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);

        // Only the first store certificate with the same key bytes decides the result; later ones
        // are not examined.
        foreach (var localCert in store.Certificates)
        {
          if (localCert.PublicKey.EncodedKeyValue.RawData.SequenceEqual(publicKey))
          {
            // Identical parameters mean it is the genuine root, so the search stops with false.
            if (localCert.PublicKey.EncodedParameters.RawData.SequenceEqual(publicKeyEccParams))
            {
              break;
            }

            CallbackLogManager.Instance.WarnFormat(_source, "Found ECC spoofing certificate!\nOriginal certificate from local machine storage: {0}\nSpoofed certificate: {1}", localCert.ToString(), cert.ToString());
            eccVuln = true;
            break;
          }
        }

        // Close is reached only if the loop does not throw, since it is outside any finally block.
        store.Close();
      }

      sw.Stop();
      
      CallbackLogManager.Instance.DebugFormat(_source, "{0} ms elapsed on ECC check.", sw.ElapsedMilliseconds);
      return eccVuln;
    }

    #endregion Public static methods

    #region Communication

    /// <summary>
    /// Gets the file reputation information.
    /// </summary>
    /// <param name="hash">The file hash.</param>
    /// <returns> string void pointer</returns>
    public string GetFileReputationToString(string hash, FileRequestData requestData = null)
    {
      // Returns null when the lookup returned null, which happens when an exception was caught
      // before a result was assigned.
      string strReputationInfo = null;

      FileReputationInfoDTO repInfo = GetFileReputation(hash, requestData);
      if (repInfo != null)
      {
        strReputationInfo = repInfo.ToString(false);
      }

      return strReputationInfo;
    }

    public string GetURLReputationToString(string url, URLRequestData requestData = null)
    {
      string strReputationInfo = null;

      URLReputationInfoDTO repInfo = GetURLReputation(url, requestData);
      if (repInfo != null)
      {
        strReputationInfo = repInfo.ToString(false);
      }

      return strReputationInfo;
    }

    /// <summary>
    /// Uses ToString() without the false argument, unlike the single-resource wrappers, and follows
    /// the bag order of the batch.
    /// </summary>
    public List<string> GetURLReputationToString(List<string> urls, int totalTimeoutMilliseconds)
    {
      List<string> repInfoStr = new List<string>();

      IEnumerable<URLReputationInfoDTO> repsInfo = GetURLReputationList(urls, totalTimeoutMilliseconds);
      foreach (var repInfo in repsInfo)
      {
        repInfoStr.Add(repInfo.ToString());
      }

      return repInfoStr;
    }

    /// <summary>
    /// Null when the batch returned no entry; a malformed address still yields a string describing
    /// InvalidInput.
    /// </summary>
    public string GetIPReputationToString(string ip)
    {
      string strReputationInfo = null;

      IPReputationInfoDTO repInfo = GetIPReputation(ip);
      if (repInfo != null)
      {
        strReputationInfo = repInfo.ToString(false);
      }

      return strReputationInfo;
    }

    public List<string> GetIPReputationToString(List<string> ips, int totalTimeoutMilliseconds)
    {
      List<string> repInfoStr = new List<string>();

      IEnumerable<IPReputationInfoDTO> repsInfo = GetIPReputationList(ips, totalTimeoutMilliseconds);
      foreach (var repInfo in repsInfo)
      {
        repInfoStr.Add(repInfo.ToString());
      }

      return repInfoStr;
    }

    /// <summary>
    /// Always checks the leaf certificate only, without the signer-chain walk.
    /// </summary>
    public string GetCertificateInfoToString(string fileName)
    {
      string certInfo = null;

      CertificateResultDTO info = GetCerticateInfo(fileName);
      if (info != null)
      {
        certInfo = info.ToString(false);
      }

      return certInfo;
    }

    #endregion Communication
  }
}
