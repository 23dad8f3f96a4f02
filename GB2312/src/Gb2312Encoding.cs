/*
 * Gb2312Encoding decodes byte arrays into text by looking up two-byte pairs in
 * Gb2312toUnicodeDictinary and falling back to decoding single bytes as UTF-8 when a pair is not
 * found. GetChars holds all the decoding logic. ConvertUnicodeString feeds a string's UTF-16 bytes
 * through a shared instance. The count methods assume at most one char per byte, and encoding to
 * bytes is not supported.
 */
using System;
using System.Text;

namespace GB2312
{
    /// <summary>
    /// Provides the Simplified Chinese encoding (charset is GB2312).
    /// </summary>
    public class Gb2312Encoding : Encoding
    {
        #region Private Fields

        /// <summary>
        /// Shared instance used by the static ConvertUnicodeString, so callers need not create one.
        /// </summary>
        private static Gb2312Encoding gb2312Encoding = new Gb2312Encoding();

        #endregion

        #region Public Methods

        /// <summary>
        /// Converts a Unicode encoded string to GB2312 encoded string.
        /// </summary>
        /// <param name="unicodeString">The Unicode encoded string.</param>
        /// <returns>A new string in GB2312 encode.</returns>
        public static string ConvertUnicodeString(string unicodeString)
        {
            // Encoding.Unicode yields UTF-16 little-endian bytes, which are then read back as
            // GB2312 pairs.
            byte[] unicodeBytes = System.Text.Encoding.Unicode.GetBytes(unicodeString);

            return gb2312Encoding.GetString(unicodeBytes, 0, unicodeBytes.Length);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The general Encoding name.
        /// </summary>
        public override string WebName
        {
            get
            {
                return "gb2312";
            }
        }

        /// <summary>
        /// Gets a value that indicates how many GB2312 characters supported.
        /// </summary>
        public static int CharacterCount
        {
            get { return 7426; }
        }

        #endregion

        #region Encoding Members

        /// <summary>
        /// Walks the input two bytes at a time and writes one or two chars per step, so it never
        /// writes more chars than bytes read; the caller must size chars from GetMaxCharCount or
        /// GetCharCount. Returns the number of chars written.
        /// </summary>
        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
        {
            int charBufferPosition = charIndex;
            int byteEnd = byteIndex + byteCount;
            char c;
            byte[] gb = new byte[2];
            byte[] gb1 = new byte[2];
            byte[] utf8 = new byte[1];

            for (int j = byteIndex; j < byteEnd; j += 2)
            {
                // An odd trailing byte has no partner and is decoded alone as UTF-8.
                if (j + 1 >= byteEnd)
                {	// least element
                    utf8[0] = bytes[j];
                    Char[] tmpChar = System.Text.Encoding.UTF8.GetChars(utf8);
                    chars[charBufferPosition] = tmpChar[0];
                    charBufferPosition++;
                    continue;
                }

                // 2 bytes data modelling
                gb[0] = bytes[j];
                gb[1] = bytes[j + 1];
                if (Gb2312toUnicodeDictinary.TryGetChar(gb, out c))
                {
                    chars[charBufferPosition] = c;
                    charBufferPosition++;
                    continue;
                }

                // Gb2312toUnicodeDictinary doesn't have the two bytes data
                utf8[0] = gb[1];
                chars[charBufferPosition] = System.Text.Encoding.UTF8.GetChars(utf8)[0];
                charBufferPosition++;

                // If no third byte follows, the first byte is written alone and the loop ends.
                if (j + 2 >= byteEnd)
                {
                    // this byte is least element
                    utf8[0] = gb[0];
                    chars[charBufferPosition] = System.Text.Encoding.UTF8.GetChars(utf8)[0];
                    charBufferPosition++;
                    continue;
                }

                // two-two combining
                gb1[0] = gb[0];
                gb1[1] = bytes[j + 2];
                if (Gb2312toUnicodeDictinary.TryGetChar(gb1, out c))
                {
                    chars[charBufferPosition] = c;
                    charBufferPosition++;
                    // Together with the loop's j += 2, this moves past all three bytes.
                    j++;
                    continue;
                }

                // fail
                utf8[0] = gb[0];
                chars[charBufferPosition] = System.Text.Encoding.UTF8.GetChars(utf8)[0];
                charBufferPosition++;
            }

            return charBufferPosition - charIndex;
        }

        public override int GetByteCount(char[] chars, int index, int count)
        {
            return count;
        }

        /// <summary>
        /// Always throws, because this class only decodes.
        /// </summary>
        public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            // this class decodes only
            throw new NotSupportedException();
        }

        /// <summary>
        /// Byte count as an upper bound on chars, since GetChars writes at most one char per byte.
        /// </summary>
        public override int GetCharCount(byte[] bytes, int index, int count)
        {
            return count;
        }

        public override int GetMaxByteCount(int charCount)
        {
            return charCount;
        }

        public override int GetMaxCharCount(int byteCount)
        {
            return byteCount;
        }
        #endregion
    }
}
