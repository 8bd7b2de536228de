/*
 * A static wrapper over one shared FRService instance, created in the static constructor, for
 * whitelist lookup by MD5, certificate lookup and signer classification. Every failure is logged
 * with TelemetryStability.Exception. After that, IsWhite answers false, while the other two
 * methods rethrow to the caller.
 */
using System;
using Telemetry;
using ValteTra.Helper;
using ValteTra.Helper.Log;
using ValteTra.Entities;
using EPNetDAF;
using ValteTra.Core;
using RemediationCommon.Misc;
using FR.Entities.DTOs;
using FR.Entities.Enum;

namespace RemediationCommon.Helper
{
    public class FileReputationHelper
    {
        private static readonly Type _source;
        private static FRService.Library.FRService _FRService;

        static FileReputationHelper()
        {
            _source = typeof(FileReputationHelper);
            _FRService = new FRService.Library.FRService();
        }

        public static bool IsWhite(string md5)
        {
            try
            {
                // The hash is lowercased before lookup, so callers may pass either case. A null
                // hash throws here and is caught, giving false like any other error.
                return _FRService.IsWhite(md5.ToLower());
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.Error(_source, $"An exception occurred in FRService.IsWhite(md5={md5}) - Exception={e}", e, TelemetryStability.Exception);
                return false;
            }           
        }

        public static CertificateResultDTO GetCertificateInfo(string file)
        {
            try
            {
                var certificateResult = _FRService.GetCerticateInfo(file, false);

                // A null result is turned into an exception so it is logged and rethrown the same
                // way as a service failure; callers never receive null.
                if (certificateResult == null)
                {
                    throw new ApplicationException("FileReputation service return CertificateResultDTO null");
                }
                return certificateResult;
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.Error(_source, $"An exception occurred in FRService.GetCerticateInfo(file='{file}') - Exception={e}", e, TelemetryStability.Exception);
                throw;
            }
        }

        public static bool GetIsGoodSigner(string name)
        {
            try
            {
                var signerCategory = _FRService.GetSignerCategory(name);
                // Only Good and GoodRoot count as good; any other category returns false.
                return signerCategory == CertificateCategory.Good || signerCategory == CertificateCategory.GoodRoot;
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.Error(_source, $"An exception occurred in FRService.GetSignerCategory {e}", e, TelemetryStability.Exception);
                throw;
            }
        }
    }
}
