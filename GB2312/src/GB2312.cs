/*
 * Maps a two-byte GB2312 code to a char by subtracting 0x8080 and looking the result up in
 * gb2312toUnicode.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GB2312
{
    static partial class Gb2312toUnicodeDictinary
    {
        public static readonly int Count;
        public static Dictionary<ushort, ushort> gb2312toUnicode;

        public static bool TryGetChar(byte[] b, out char gbchar)
        {
            // Swaps the caller's bytes in place so that, on little-endian machines, ToUInt16 reads
            // b[0] as the high byte.
            byte by0 = b[0]; b[0] = b[1]; b[1] = by0;
            // For example, bytes B0 A1 give 0xB0A1 - 0x8080 = 0x3021.
            ushort codeTemp = (ushort)(BitConverter.ToUInt16(b, 0) - 0x8080);
            ushort unicodeShort;
            if (gb2312toUnicode.TryGetValue(codeTemp, out unicodeShort))
            {
                gbchar = Encoding.Unicode.GetChars(BitConverter.GetBytes(unicodeShort))[0];
                return true;
            }
            else
            {
                gbchar = 'e';
                return false;
            }

        }
    }
}
