/*
 * Fills gb2312toUnicode once, in the static constructor, by decoding each lead/trail byte pair of
 * the range and keeping a pair only when it gives one character that is neither '?' nor
 * private-use.
 */
using System.Collections.Generic;
using System.Text;

namespace GB2312
{
    static partial class Gb2312toUnicodeDictinary
    {
        /// <summary>
        /// GB2312 区位码表: 行 0xA1-0xF7, 列 0xA1-0xFE; 键为两字节组成的数减去 0x8080 (同 TryGetChar), 值为 Unicode
        /// </summary>
        static Gb2312toUnicodeDictinary()
        {
            Encoding gb2312 = CodePagesEncodingProvider.Instance.GetEncoding(936);
            gb2312toUnicode = new Dictionary<ushort, ushort>();
            for (int lead = 0xA1; lead <= 0xF7; lead++)
            {
                for (int trail = 0xA1; trail <= 0xFE; trail++)
                {
                    char[] chars = gb2312.GetChars(new byte[] { (byte)lead, (byte)trail });
                    if (chars.Length == 1 && chars[0] != '?' && char.GetUnicodeCategory(chars[0]) != System.Globalization.UnicodeCategory.PrivateUse)
                    {
                        // Example: lead 0xB0 and trail 0xA1 give 0xB0A1 - 0x8080 = 0x3021.
                        gb2312toUnicode[(ushort)((lead << 8) + trail - 0x8080)] = chars[0];
                    }
                }
            }
            // Count is the number of pairs kept, taken after the loop ends.
            Count = gb2312toUnicode.Count;
        }
    }
}
