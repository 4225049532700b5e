/*
 * Formats a byte count in a chosen unit, e.g. 1536000 bytes as "2 MB".
 */
using System;

namespace BRARETEC.Backup.Utils
{
    public static class FileSizeFormatter
    {
        public enum SizeEnum
        {
            B = 0,
            KB = 1,
            MB = 2,
            GB = 3
        }

        /// <summary>
        /// roundUp shows any part of a unit as a whole one, so a small file never reads as 0.
        /// </summary>
        public static string FormatBytes(long bytes, bool includeSize, SizeEnum size, bool roundUp)
        {
            double value = bytes / Math.Pow(1024, (int)size);
            value = roundUp ? Math.Ceiling(value) : Math.Round(value);
            string text = value.ToString("N0");
            return includeSize ? $"{text} {size}" : text;
        }
    }
}
