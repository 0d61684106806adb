/*
 * Turns fixed-size character or byte buffers padded with zeros into strings. The length of the
 * result is the number of non-zero elements, and the string is taken from the start of the buffer.
 * For example, {'A','B',0,0} counts 2 and gives "AB". A null buffer gives an empty string.
 */
using System;

namespace Selmetra.Thermography.GigE
{
    public class GenICam_StringUtils
    {
        public static string ZeroFilledCharArrayToString(char[] src)
        {
            if (src != null)
            {
                var lenNonZero = 0;
                for (var i = 0; i < src.Length; i++)
                {
                    if (src[i] != 0)
                        lenNonZero = lenNonZero + 1;
                }
                return new String(src, 0, lenNonZero);
            }
            return string.Empty;
        }
        public static string ZeroFilledByteArrayToString(byte[] src)
        {
            if (src != null)
            {
                char[] charSrc = new char[src.Length];
                var lenNonZero = 0;
                for (var i = 0; i < src.Length; i++)
                {
                    if (src[i] != 0)
                    {
                        // Each byte is widened to a char at the same index, so {0x41,0x42,0,0}
                        // becomes "AB"; zero bytes remain '\0' in charSrc.
                        charSrc[i] = (char)src[i];
                        lenNonZero = lenNonZero + 1;
                    }
                }
                return new String(charSrc, 0, lenNonZero);
            }
            return string.Empty;
        }
    }
}
