using System;
using System.Collections;

namespace ValteTra.Helper
{
  public class ByteHelper
  {

    // This comparison is not constant-time.
    // never use this for equal comparison of cryptographic signatures, or while comparing password hashes.
    public static bool ByteArrayCompare(byte[] a1, byte[] a2)
    {
      if (a1 == null) throw new ArgumentNullException("a1");
      if (a2 == null) throw new ArgumentNullException("a2");

      IStructuralEquatable eqa1 = (IStructuralEquatable)a1;
      return eqa1.Equals(a2, System.Collections.StructuralComparisons.StructuralEqualityComparer);
    }

    // Creates a byte array of the given length filled with chars 32 <space>
    public static byte[] CreateSpecialByteArray(int length)
    {
      // Only zero is rejected here. A negative length fails later, when the array is allocated.
      if (length == 0) throw new InvalidOperationException("length");
      var result = new byte[length];
      for (int i = 0; i < result.Length; i++)
      {
        result[i] = 32; // space character
      }
      return result;
    }

    public static byte[] Combine(byte[] first, byte[] second)
    {
      if (first == null) throw new ArgumentNullException("first");
      if (second == null) throw new ArgumentNullException("second");

      byte[] ret = new byte[first.Length + second.Length];
      Buffer.BlockCopy(first, 0, ret, 0, first.Length);
      Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
      return ret;
    }


    /// <summary>
    /// WARNING : Note that there are three distinct situations where a conversion from string to Byte[] of characters
    /// using a character encoding method doesn't return the expected results:
    /// a) If the string has been encoded with an encoding different from the one you're using for the conversion
    /// b) If the strings contains data whose data type is not text. For example, if the string is an image
    /// c) If the string has been encoded more than once
    ///
    /// Therefore we use our own method.
    /// </summary>
    public static byte[] GetBytes(string inputString)
    {
      // Copies raw UTF-16 code units, two bytes per char, in machine byte order, so GetString only
      // reverses it on a machine with the same byte order. Empty input throws.
      if (string.IsNullOrEmpty(inputString)) throw new ArgumentNullException("inputString");
      // carefull machine dependent !!
      byte[] returnBytes = new byte[inputString.Length * 2];
      Buffer.BlockCopy(inputString.ToCharArray(), 0, returnBytes, 0, returnBytes.Length);
      return returnBytes;
    }

    /// <summary>
    /// WARNING : Note that there are three distinct situations where a conversion from string to Byte[] of characters
    /// using a character encoding method doesn't return the expected results:
    /// a) If the string has been encoded with an encoding different from the one you're using for the conversion
    /// b) If the strings contains data whose data type is not text. For example, if the string is an image
    /// c) If the string has been encoded more than once
    ///
    /// Therefore we use our own method.
    /// </summary>
    public static string GetString(byte[] byteArray)
    {
      if (byteArray == null) throw new ArgumentNullException("byteArray");

      // carefull machine dependent !!
      char[] returnChars = new char[byteArray.Length / 2];
      Buffer.BlockCopy(byteArray, 0, returnChars, 0, returnChars.Length * 2);
      return new string(returnChars);
    }
  }
}
