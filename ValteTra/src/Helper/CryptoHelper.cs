using System;
using System.Security.Cryptography;
using System.Text;

namespace ValteTra.Helper
{
  public static class CryptoHelper
  {
    public static string CalculateHMACMD5(string key, string message)
    {
      // Initialize the keyed hash object using the secret key as the key
      // RFC 2104
      HMACMD5 hmac = new HMACMD5(Encoding.UTF8.GetBytes(key));

      // Compute the hash
      var computedHash = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
      return Convert.ToBase64String(computedHash);
    }

    public static byte[] CalculateHMACSHA256(byte[] key, byte[] message)
    {
      // Initialize the keyed hash object using the secret key as the key
      // RFC 2104
      HMACSHA256 hmac = new HMACSHA256(key);

      // Compute the hash
      return hmac.ComputeHash(message);
    }

  }
}
