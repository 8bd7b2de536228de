/*
 * Shared string constants: a registry subpath, a data folder containing an environment variable,
 * and the application name that FRService passes to its crash handler.
 */
using System.Diagnostics.CodeAnalysis;

namespace FRService.Library
{
  /// <summary>
  /// Stores application constants related to FRService.
  /// </summary>
  public class Constants
  {
    public const string TPCommonInstallDirRegistryPath = @"WeldeVel\Endpoint Security\TPCommon";
    public const string DataDirectory = @"%ProgramData%\Checkpoint\Endpoint Security\Reputation";
    public const string ApplicationName = "FileReputationService";
  }
}
