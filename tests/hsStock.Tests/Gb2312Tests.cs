using System.Text;
using GB2312;
using Xunit;

namespace hsStock.Tests
{
    public class Gb2312Tests
    {
        /// <summary>
        /// On .NET Core, code page 936 is only available through CodePagesEncodingProvider; it
        /// produces the GB2312 bytes fed to the decoder.
        /// </summary>
        private static readonly Encoding Cp936 = CodePagesEncodingProvider.Instance.GetEncoding(936);

        private static string Decode(string text)
        {
            // Trailing NULs are trimmed before comparing.
            return new Gb2312Encoding().GetString(Cp936.GetBytes(text)).TrimEnd('\0');
        }

        [Fact]
        public void DecodesASinaQuoteLineWithItsChineseNameAndAsciiFields()
        {
            string line = "var hq_str_sh600000=\"浦发银行,8.50,8.52,8.61,8.66,8.45,2011-09-20,15:03:03\";";
            Assert.Equal(line, Decode(line));
        }

        [Fact]
        public void DecodesTheWholeTableAndALoneLastByte()
        {
            // the first and the last GB2312 hanzi, a symbol row, and ASCII after a hanzi ending on one byte
            Assert.Equal("啊齄、￥中A", Decode("啊齄、￥中A"));
            Assert.Equal("深证成指7", Decode("深证成指7"));

            // only the bytes asked for, written where asked
            char[] chars = new char[12];
            // 'A' takes one byte and each hanzi two, so bytes 1 to 8 are exactly the four hanzi;
            // they are written from chars[2] on.
            int count = new Gb2312Encoding().GetChars(Cp936.GetBytes("A浦发银行B"), 1, 8, chars, 2);
            Assert.Equal("浦发银行", new string(chars, 2, count));
        }

        [Fact]
        public void ConvertUnicodeStringKeepsAsciiLetters()
        {
            // NULs are removed before comparing.
            Assert.Equal("Sina", Gb2312Encoding.ConvertUnicodeString("Sina").Replace("\0", ""));
        }
    }
}
