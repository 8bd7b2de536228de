/*
 * Returns the machine's DNS domain name, from IPGlobalProperties on Unix and from
 * GetComputerNameEx elsewhere, and falls back to defaultValue when none is found.
 */
using System.Text;
using ValteTra.NativeCode;

namespace ValteTra.Helper
{
  public static class DomainHelper
  {

    /// <summary>
    /// Returns Organization domain name
    /// </summary>
    /// <returns>Organization domain name</returns>
    public static string GetOrganizationDomain(string defaultValue = "not.in.domain")
    {
      if (EnvironmentHelper.IsUnix)
      {
        string domain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
        return string.IsNullOrEmpty(domain) ? defaultValue : domain;
      }
      var sb = new StringBuilder(260); // limit
      var size = (uint)sb.Capacity;

      // size goes in as the 260-character buffer capacity; a failed call or an empty name returns
      // defaultValue.
      if (Kernel32.GetComputerNameEx(COMPUTER_NAME_FORMAT.ComputerNameDnsDomain, sb, ref size) && sb.Length > 0)
      {
        return sb.ToString();
      }
      return defaultValue;
    }



  }
}
