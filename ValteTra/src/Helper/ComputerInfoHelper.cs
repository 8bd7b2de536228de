/*
 * Reads hardware and OS facts from WMI and turns them into a machine classification, a cached
 * machine id and a domain-derived org id. Each query method is a lazy iterator that reads one
 * property from every instance of one WMI class through TryGetValue. WMI is therefore contacted
 * only when a caller enumerates, and again on each enumeration. GetMachineType combines the model,
 * OS product type, chassis and PC system type checks in a fixed order. ComputeUniqueMachineId
 * joins three serials and keeps the hashed result in a static field, while ComputeOrgId encrypts
 * the domain name under a fixed derived TripleDES key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Security.Principal;


namespace ValteTra.Helper
{
  public static class ComputerInfoHelper
  {
    #region private members
    /// <summary>
    /// Cached result of ComputeUniqueMachineId; it stays null until an id is built, so a failed
    /// attempt is retried on the next call.
    /// </summary>
    private static string _uniqueMachineId;

    private static System.Type _source = typeof(ComputerInfoHelper);
    #endregion

    #region Public methods

    public static bool IsLaptop()
    {
      // Check SystemType
      if (GetSystemType().Contains(PCSystemType.Mobile))
      {
        return true;
      }

      // Check ChassisType
      var laptopTypes = new List<ChassisTypes>() { ChassisTypes.Portable, ChassisTypes.Laptop, ChassisTypes.Handheld, ChassisTypes.Notebook, ChassisTypes.SubNotebook };
      // One enclosure can report several chassis types, so any single match with the laptop set is
      // enough.
      return GetChassisType().Intersect(laptopTypes).Count() > 0;
    }

    public static bool IsDesktop()
    {

      var desktopTypes = new List<ChassisTypes>() { ChassisTypes.Desktop, ChassisTypes.LowProfileDesktop, ChassisTypes.PizzaBox, ChassisTypes.MiniTower, ChassisTypes.Tower, ChassisTypes.SpaceSaving, ChassisTypes.LunchBox };
      // Either a desktop chassis or a desktop-like PC system type is enough, so a machine can
      // satisfy both IsLaptop and IsDesktop; GetMachineType treats that case as Unknown.
      var pcSystemTypes = new List<PCSystemType>() {PCSystemType.Desktop, PCSystemType.Workstation, PCSystemType.AppliancePC};

      // Check SystemType
      return GetChassisType().Intersect(desktopTypes).Any() || GetSystemType().Intersect(pcSystemTypes).Any();
    }

    public static bool IsServer()
    {

      // Check Server/DomainController
      if (GetProductType().Any(p => p == ProductType.Server || p == ProductType.DomainController))
      {
        return true;
      }

      // Check ChassisType
      var serverChassisTypes = new List<ChassisTypes>() { ChassisTypes.MainSystemChassis, ChassisTypes.RackMountChassis };
      // Without a server or domain-controller product type, a rack or main-system chassis or a
      // server PC system type still marks a server.
      var serverSystemTypes = new List<PCSystemType>() {PCSystemType.SOHOServer, PCSystemType.PerformanceServer, PCSystemType.EnterpriseServer};

      return GetChassisType().Intersect(serverChassisTypes).Any() || GetSystemType().Intersect(serverSystemTypes).Any();
    }

    public static bool IsVirtualMachine()
    {
      // Case-sensitive substring match on each model string: a model containing "Virtual" matches,
      // one containing only "virtual" does not.
      return GetModel().Any(model => model.Contains("VMware") || model.Contains("Virtual") || model.Contains("HVM domU"));
    }

    public static MachineType GetMachineType()
    {
      try
      {
        // The checks run in priority order: a virtual machine is reported as such even on
        // server-like hardware, and a server is reported before any laptop or desktop test runs.
        if (IsVirtualMachine())
        {
          return MachineType.VirtualMachine;
        }

        if (IsServer())
        {
          return MachineType.Server;
        }
        var isLaptop = IsLaptop();
        if (isLaptop && IsDesktop())
        {
          return MachineType.Unknown;
        }
        if (isLaptop)
        {
          return MachineType.Laptop;
        }
        else if (IsDesktop())
        {
          return MachineType.Desktop;
        }
      }
      catch (Exception e)
      {
        // Any failure, including an InvalidCastException from unboxing a WMI property of another
        // type during enumeration, is logged and falls through to Unknown.
        Log.CallbackLogManager.Instance.ErrorFormat(_source, "unable to GetMachineType - exception=" + e.ToString());
      }

      return MachineType.Unknown;
    }

    // we should only take the first one
    public static string GetFirstCpuSerial()
    {
      // FirstOrDefault gives null when no instance has the property, and on Unix, where
      // GetWMIStringValue yields nothing.
      return GetWMIStringValue("Win32_Processor", "ProcessorID").FirstOrDefault();
    }

    public static string GetFirstHddSerial()
    {
      return GetWMIStringValue("Win32_PhysicalMedia", "SerialNumber").FirstOrDefault();
    }

    public static string GetFirstLogicalSerialNumber()
    {
      return GetWMIStringValue("Win32_LogicalDisk", "VolumeSerialNumber").FirstOrDefault();
    }
    public static string GetFirstUniversalUniqueIdentifier()
    {
      return GetWMIStringValue("Win32_ComputerSystemProduct", "UUID").FirstOrDefault();
    }
    public static IEnumerable<string> GetModel()
    {
      return GetWMIStringValue("Win32_ComputerSystem", "Model");
    }
    public static IEnumerable<string> GetOSArchitecture()
    {
      return GetWMIStringValue("Win32_OperatingSystem", "OSArchitecture");
    }
    public static IEnumerable<string> GetOSVersion()
    {
      return GetWMIStringValue("Win32_OperatingSystem", "Version");
    }
    public static DateTime? GetLastBootTime()
    {
      // LastBootUpTime arrives as a DMTF datetime string and is converted in GetWMIDateValue; only
      // the first instance is used.
      var bootTimes = GetWMIDateValue("Win32_OperatingSystem", "LastBootUpTime");
      if (bootTimes.Any())
      {
        return bootTimes.First();
      }

      return null;
    }
    public static IEnumerable<ChassisTypes> GetChassisType()
    {
      var managementClass = new ManagementClass("Win32_SystemEnclosure");
      foreach (ManagementObject mo in managementClass.GetInstances())
      {
        object value = null;
        if (TryGetValue(mo, "ChassisTypes", out value))
        {
          // The unboxing cast needs the value to be exactly a UInt16 array; any other type throws
          // during enumeration.
          foreach (var chassisType in (UInt16[])value)
          {
            yield return (ChassisTypes)chassisType;
          }
        }
      }
    }
    public static IEnumerable<string> GetUserNames()
    {
      var query = new SelectQuery("Win32_UserProfile");
      // Because the body runs lazily, the searcher is disposed when enumeration ends or the
      // enumerator is disposed, not when this method returns.
      using (var searcher = new ManagementObjectSearcher(query))
      {
        foreach (ManagementObject item in searcher.Get())
        {
          string sid;
          // Profiles without a readable SID are skipped silently; those whose name can't be
          // resolved are logged but not yielded.
          if (item.TryGetSid(out sid))
          {
            string userName;
            var success = item.TryGetUserName(out userName);
            Log.CallbackLogManager.Instance.DebugFormat(typeof(ComputerInfoHelper), "GetUserNames: user sid=[{0}], userName=[{1}]", sid, userName);
            if (success)
            {
              yield return userName;
            }
          }
        }
      }
    }
    public static IEnumerable<PCSystemType> GetSystemType()
    {

      var managementClass = new ManagementClass("Win32_ComputerSystem");
      foreach (ManagementObject mo in managementClass.GetInstances())
      {
        object value = null;
        if (TryGetValue(mo, "PCSystemType", out value))
        {
          // PCSystemType is unboxed as UInt16 here and ProductType as UInt32 below; each cast must
          // match the WMI property type exactly.
          yield return (PCSystemType)((UInt16)value);
        }
      }
    }
    public static IEnumerable<ProductType> GetProductType()
    {

      var managementClass = new ManagementClass("Win32_OperatingSystem");
      foreach (ManagementObject mo in managementClass.GetInstances())
      {
        object value = null;
        if (TryGetValue(mo, "ProductType", out value))
        {
          yield return (ProductType)((UInt32)value);
        }
      }
    }
    #endregion

    #region WMI methods and extension methods

    private static IEnumerable<string> GetWMIStringValue(string wmiClass, string name)
    {
      // Unix has no WMI classes to read.
      if (EnvironmentHelper.IsUnix)
      {
        // Only the string reader has this guard; the chassis, system-type, product-type and date
        // readers create WMI classes without it.
        yield break;
      }
      var managementClass = new ManagementClass(wmiClass);
      foreach (ManagementObject mo in managementClass.GetInstances())
      {
        object value = null;
        if (TryGetValue(mo, name, out value))
        {
          yield return (string)value;
        }
      }
    }
    private static IEnumerable<DateTime> GetWMIDateValue(string wmiClass, string name)
    {
      var managementClass = new ManagementClass(wmiClass);
      foreach (ManagementObject mo in managementClass.GetInstances())
      {
        object value = null;
        if (TryGetValue(mo, name, out value))
        {
          yield return ManagementDateTimeConverter.ToDateTime((string)value);
        }
      }
    }
    /// <summary>
    /// Returns "N/A" for null or empty input, otherwise a comma-joined list, so [1,2] gives "1,2".
    /// The sequence is enumerated twice, by Count and then ToArray. Since object.ToString() is an
    /// instance method, e.ToString() binds to it instead, and this helper is reached as
    /// ComputerInfoHelper.ToString(e).
    /// </summary>
    public static string ToString<T>(this IEnumerable<T> e)
    {
      if (e == null || e.Count() == 0) return "N/A";
      return string.Join(",", e.ToArray());
    }
    private static bool TryGetValue(ManagementObject obj, string name, out object value)
    {
      value = null;
      try
      {
        // GetPropertyValue throws for a property the class doesn't define; that case and a null
        // value both return false.
        value = obj.GetPropertyValue(name);
        return value != null;
      }
      catch
      {
        return false;
      }
    }

    private static byte[] CopyOfRange(byte[] src, int start, int end)
    {
      // The result has end - start bytes and receives all of src from index 0. With a 16-byte MD5
      // hash, start 0 and end 24, it holds the 16 hash bytes followed by 8 zero bytes.
      int len = end - start;
      byte[] dest = new byte[len];
      Array.Copy(src, dest, src.Length);
      return dest;
    }
    /// <summary>
    /// Compute an organization id based on the domain name.
    /// </summary>
    /// <param name="domainName">The domain name.</param>
    /// <returns>Hashed domain name or "__@@_failed_to_get_OrgId" on failure.</returns>
    public static string ComputeOrgId(string domainName = null)
    {
      string orgId = "__@@_failed_to_get_OrgId";
      try
      {
        // Without an argument the machine's DNS domain is used, or "not.in.domain" outside a
        // domain, so all such machines share one id.
        if (domainName == null) domainName = DomainHelper.GetOrganizationDomain("not.in.domain");

        string hashKey = "úð®ññ®øýå¬ñùªåÿûü®åý®þðåñ®ÿ®©ù«ü«ªñù";

        byte[] k24 = null;
        using (MD5CryptoServiceProvider provider = new MD5CryptoServiceProvider())
        {
          // The stored key string is passed through XorIt with 200, UTF-8 encoded and hashed with
          // MD5 into 16 bytes.
          k24 = provider.ComputeHash(Encoding.UTF8.GetBytes(ObfuscateHelper.XorIt(hashKey, 200)));
        }

        byte[] keyBytes = CopyOfRange(k24, 0, 24);


        // Copies bytes 0 to 7 into 16 to 23, so the 24-byte key is K1, K2, K1 taken from the two
        // halves of the hash.
        for (int src = 0, dest = 16; src < 8; )
        {
          keyBytes[dest++] = keyBytes[src++];
        }


        // encrypt WITH zero IV.
        var IV = new byte[8];
        byte[] plainTextBytes = Encoding.UTF8.GetBytes(domainName);
        {
          // With the provider's default CBC mode and PKCS7 padding and a fixed zero IV, the same
          // domain always yields the same id. A 10-byte domain pads to 16 bytes, and an 8-byte
          // domain gains a full padding block; both give 32 hex characters.
          using (TripleDESCryptoServiceProvider provider =
            new TripleDESCryptoServiceProvider())
          {
            using (MemoryStream ms = new MemoryStream())
            {
              using (CryptoStream cs = new CryptoStream(ms, provider.CreateEncryptor(keyBytes, IV),
                                                         CryptoStreamMode.Write))
              {
                cs.Write(plainTextBytes, 0, plainTextBytes.Length);
                cs.FlushFinalBlock();
                // Ciphertext bytes become lowercase hex without dashes, two characters per byte.
                orgId = BitConverter.ToString(ms.ToArray()).Replace("-", "").ToLower();
              }
            }
          }
        }
      }
      catch (Exception e)
      {
        Log.CallbackLogManager.Instance.ErrorFormat(typeof(ComputerInfoHelper), "Failed to compute OrgId", e.ToString());
        // The initial failure string is returned instead of an exception, so callers have to
        // compare the result against it.
        return orgId;
      }

      return orgId;

    }

    /// <summary>
    ///  Computes the unique machine Id.
    /// </summary>
    /// <param name="forceComputation">Set to force to recomputation</param>
    /// <returns>a machine id or  "__@@_failed_to_get_machine_id" on failure.</returns>
    public static string ComputeUniqueMachineId(bool forceComputation = false)
    {
      // do not recompute unless passed in argument
      if (_uniqueMachineId != null && !forceComputation)
      {
        // A forced recomputation replaces the cache only when it succeeds; on failure the earlier
        // id stays cached.
        return _uniqueMachineId;
      }

      StringBuilder machineIdBuilder = new StringBuilder();

      // Missing values are null and append nothing. The id therefore depends on which of volume
      // serial, CPU id and UUID are present, joined in that order without separators.
      string vSN = ComputerInfoHelper.GetFirstLogicalSerialNumber();
      machineIdBuilder.Append(vSN);
      string cSN = ComputerInfoHelper.GetFirstCpuSerial();
      machineIdBuilder.Append(cSN);
      string uuid = GetFirstUniversalUniqueIdentifier();
      machineIdBuilder.Append(uuid);

      if (!string.IsNullOrEmpty(machineIdBuilder.ToString()))
      {
        _uniqueMachineId = StringHelper.StringToMD5(machineIdBuilder.ToString(), true);
      }
      else
      {
        // The failure string is not cached, so the next call queries WMI again.
        return "__@@_failed_to_get_machine_id";
      }

      return _uniqueMachineId;
    }


    #endregion
  }
}
