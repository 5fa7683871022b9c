using System;
using System.Globalization;

namespace ValteMex.Diagnostics.View
{
    /// <summary>
    /// Shows a size in bytes in the largest unit it reaches, such as "2.0 GB".
    /// </summary>
    public static class ByteToKiloByteConverter
    {
        private static readonly string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB" };

        public static string SizeSuffix(long value, int decimalPlaces)
        {
            if (value < 0) return "-" + SizeSuffix(-value, decimalPlaces);

            var magnitude = value == 0 ? 0 : (int)Math.Log(value, 1024);
            var adjustedSize = (decimal)value / (1L << (magnitude * 10));

            // Rounding may reach 1024 of a unit, which is shown as 1 of the next one.
            if (Math.Round(adjustedSize, decimalPlaces) >= 1024 && magnitude < SizeSuffixes.Length - 1)
            {
                magnitude++;
                adjustedSize /= 1024;
            }

            return string.Format(CultureInfo.InvariantCulture, "{0:N" + decimalPlaces + "} {1}", adjustedSize, SizeSuffixes[magnitude]);
        }
    }
}
