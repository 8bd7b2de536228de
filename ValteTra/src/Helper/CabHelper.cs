using System;
using System.Linq;
using Microsoft.Deployment.Compression;
using Microsoft.Deployment.Compression.Cab;

namespace ValteTra.Helper
{
  public class CabHelper
  {
    /// <summary>
    /// Unpacks the specified CAB file to the specified destination folder.
    /// </summary>
    /// <param name="cabFilePath">The path of the CAB file to unpack.</param>
    /// <param name="destFolder">The destination folder (already created)</param>
    public static void Unpack(string cabFilePath, string destFolder)
    {
      var cab = new CabInfo(cabFilePath);

      cab.Unpack(destFolder);
    }

    /// <summary>
    /// Determines whether a specified file exists within the CAB file.
    /// </summary>
    /// <param name="cabFilePath">The path of the CAB file.</param>
    /// <param name="fileName">The file name</param>
    /// <param name="ignoreCase">Use case insensitive comparison</param>
    public static bool Exist(string cabFilePath, string fileName, bool ignoreCase = true)
    {
      var cab = new CabInfo(cabFilePath);

      var files = cab.GetFiles();

      // SafeAny guards against a null or empty file list before names are compared.
      if (!files.SafeAny())
      {
        return false;
      }

      if (ignoreCase)
      {
        // Lower-casing uses the current culture, so the result can depend on the locale.
        return files.Any(file => file.Name.ToLower() == fileName.ToLower());
      }
      else
      {
        return files.Any(file => file.Name == fileName);
      }
    }
  }
}
