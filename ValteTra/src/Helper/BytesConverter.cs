/*
 * Converts sizes between bytes and binary units, where each step is a factor of 1024, and parses
 * text such as "1.5 MB" into a byte count. ParseFileSize splits the text into a number and a unit,
 * maps the unit with FileSizesFromString, and scales the number with Convert2Bytes. Each
 * larger-unit helper builds on the next smaller one, so MB to bytes multiplies by 1024 twice.
 */
namespace ValteTra.Helper
{
    using System;
    using Log;

    public static class BytesConverter
    {
        public enum FileSizes
        {
            Bytes,
            KB,
            MB,
            GB,
            TB
        }

        /// <summary>
        /// Divides by 1024 once per step above bytes; 3145728 bytes to MB gives 3145728 / 1024 /
        /// 1024 = 3.
        /// </summary>
        public static double ConvertBytes(double bytes, FileSizes convertTo)
        {
            var result = 0.0;

            switch (convertTo)
            {
                case FileSizes.Bytes:
                    result = bytes;
                    break;
                case FileSizes.KB:
                    result = ConvertBytesToKB(bytes);
                    break;
                case FileSizes.MB:
                    result = ConvertBytesToMB(bytes);
                    break;
                case FileSizes.GB:
                    result = ConvertBytesToGB(bytes);
                    break;
                case FileSizes.TB:
                    result = ConvertBytesToTB(bytes);
                    break;
                // Reached only for values cast from outside the enum, giving 0.
                default:
                    result = 0;
                    break;
            }
            return result;
        }

        public static double Convert2Bytes(double bytes, FileSizes convertFrom)
        {
            var result = 0.0;

            switch (convertFrom)
            {
                case FileSizes.Bytes:
                    result = bytes;
                    break;
                case FileSizes.KB:
                    result = ConvertKBToBytes(bytes);
                    break;
                case FileSizes.MB:
                    result = ConvertMBToBytes(bytes);
                    break;
                case FileSizes.GB:
                    result = ConvertGBToBytes(bytes);
                    break;
                default:
                    result = 0;
                    break;
            }
            return result;
        }

        public static FileSizes FileSizesFromString(string pattern)
        {
            // Matches exact, case-sensitive strings, which is why ParseFileSize upper-cases the
            // unit first; anything unmatched, including an empty string, maps to Bytes.
            if (pattern == "KB" || pattern == "K") return FileSizes.KB;
            if (pattern == "MB" || pattern == "M") return FileSizes.MB;
            if (pattern == "GB" || pattern == "G") return FileSizes.GB;
            return FileSizes.Bytes;
        }

        public static double ParseFileSize(string value)
        {
            double result = 0;
            try
            {
                string trimmed = value.Trim();

                var unitIndex = 0;
                // Scans back from the end over letters to find where the unit starts; "1.5 MB"
                // stops at the space, so unitIndex is 4.
                for (int i = trimmed.Length - 1; i >= 0; i--)
                {
                    if (!Char.IsLetter(trimmed, i))
                    {
                        unitIndex = i + 1;
                        break;
                    }
                }

                // double.Parse uses the current culture and tolerates the space left before the
                // unit; text made only of letters leaves unitIndex at 0, and the resulting empty
                // string fails to parse, so the catch returns 0.
                var digitsPart = double.Parse(trimmed.Substring(0, unitIndex));

                // With no trailing letters, as in "2048", the value is taken as bytes.
                var unitName = "BYTES";
                if (unitIndex < trimmed.Length)
                {
                    unitName = trimmed.Substring(unitIndex).Trim().ToUpper();
                }

                var fileSize = FileSizesFromString(unitName);

                // For "1.5 MB": 1.5 * 1024 * 1024 = 1572864.
                result = Convert2Bytes(digitsPart, fileSize);
            }
            catch (Exception ex)
            {
                // Any failure, including a null value, is logged and the result stays 0.
                CallbackLogManager.Instance.ErrorFormat(_source, "Unable to parse file size={0} - Exception={1}", value, ex.ToString());
            }

            return result;
        }

        public static double ConvertBytesToKB(double bytes)
        {
            return (bytes / 1024);
        }

        public static double ConvertBytesToMB(double bytes)
        {
            return (ConvertBytesToKB(bytes) / 1024);
        }

        public static double ConvertBytesToGB(double bytes)
        {
            return (ConvertBytesToMB(bytes) / 1024);
        }

        public static double ConvertBytesToTB(double bytes)
        {
            return (ConvertBytesToGB(bytes) / 1024);
        }

        public static double ConvertKBToBytes(double kb)
        {
            return (kb * 1024);
        }

        public static double ConvertMBToBytes(double mb)
        {
            return (ConvertKBToBytes(mb) * 1024);
        }

        public static double ConvertGBToBytes(double gb)
        {
            return (ConvertMBToBytes(gb) * 1024);
        }

        private static Type _source = typeof (BytesConverter);
    }
}
