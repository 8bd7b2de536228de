/*
 * Formats a byte count with a 1024-based unit suffix and the given number of decimal places.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace ValteTra.Helper
{
  public static class SizeHelper
  {
    public static string ToPrettySize(this long value, int decimalPlaces = 2)
    {
      var sizes = new[] { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
      if (value < 0) { return "-" + ToPrettySize(-value, decimalPlaces); }
      // Math.Log of zero is negative infinity, so zero is handled before it.
      if (value == 0) { return "0.0 bytes"; }

      // mag is the power of 1024, and 1L << (mag * 10) equals 1024^mag. For example, 1536 gives
      // mag 1 and 1.5, shown as "1.50 KB".
      int mag = (int)Math.Log(value, 1024);
      decimal adjustedSize = (decimal)value / (1L << (mag * 10));

      // A value that would round to 1000 or more moves up one unit: 1,048,000 gives 1023.44 KB,
      // then 0.9994, shown as "1.00 MB".
      if (Math.Round(adjustedSize, decimalPlaces) >= 1000)
      {
        mag += 1;
        adjustedSize /= 1024;
      }

      return string.Format("{0:n" + decimalPlaces + "} {1}", adjustedSize, sizes[mag]);

    }

  }
}
