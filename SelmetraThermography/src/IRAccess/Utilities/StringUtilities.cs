/*
 * String helpers for buffers and names. They turn ushort and UTF-8 byte buffers into strings, pack
 * a size into eight hex digits of a filename and read it back, and quote and unquote strings with
 * JSON-style escapes, where JsonDequote reverses the escapes JsonEnquote writes.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Text;

namespace Selmetra.Thermography.IRAccess.Utilities
{
    public class StringUtilities
    {
        /// <summary>
        /// Converts a NUL terminated fixed buffer of ushorts to a CLR string
        /// </summary>
        public static string FixedBufferToString(ushort[] src)
        {
            StringBuilder sb = new StringBuilder();
            for (int idx = 0; idx < src.Length; idx++)
            {
                // Every zero entry is skipped, not only a trailing terminator, so characters after
                // a NUL are still kept.
                if (src[idx] != '\0')
                    sb.Append((char)src[idx]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Converts a NUL terminated fixed hex encoded size in the filename back to a Size structure.
        /// </summary>
        public static bool ParseSizeEncodingFilename(string s, out Size result)
        {
            try
            {
                string t;
                string u = string.Empty;
                int w;
                int h;

                // The first eight characters are read as two 4-digit hex numbers, width then
                // height, so "028001E0.raw" gives 640 x 480.
                t = s.Substring(0, 4);
                u = s.Substring(4, 4);

                w = int.Parse(t, NumberStyles.HexNumber);
                h = int.Parse(u, NumberStyles.HexNumber);

                result = new Size(w, h);
                return true;
            }
            catch
            {
                // Strings shorter than eight characters, or with non-hex digits, throw inside the
                // try and end here with (-1, -1) and false.
                result = new Size(-1, -1);
            }

            return false;
        }

        public static string EncodingSizeIntoFilename(Size sz, string extensionWithPeriod)
        {
            try
            {
                // X4 pads to at least four uppercase digits, so the parser only reads back sizes
                // from 0 to 65535 per side. For example, 640 x 480 gives "028001E0" followed by
                // the extension.
                return sz.Width.ToString("X4") + sz.Height.ToString("X4") + extensionWithPeriod;
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Converts a byte[] to a CLR string
        /// </summary>
        public static string FWCSStringToCLRString(byte[] value)
        {
            // The whole array is decoded first and then cut at the first NUL. An empty array
            // yields an empty string.
            string rtn = Encoding.UTF8.GetString(value);
            for (int idx = 0; idx < rtn.Length; idx++)
            {
                if (rtn[idx] == '\0')
                {
                    rtn = rtn.Substring(0, idx);
                    break;
                }
            }

            return rtn;
        }

        /// <summary>
        /// Adds "" and escapes any " inside the string
        /// </summary>
        public static string JsonEnquote(string s)
        {
            // Null and empty input both give just two quote characters.
            if (s == null || s.Length == 0)
            {
                return "\"\"";
            }

            char c;
            int i;
            int len = s.Length;
            StringBuilder sb = new StringBuilder(len + 4);

            sb.Append('"');
            for (i = 0; i < len; i += 1)
            {
                c = s[i];
                // Backslash and quote get a backslash in front, and the five named control
                // characters get their short escapes. These are exactly the forms JsonDequote
                // turns back.
                if ((c == '\\') || (c == '"'))
                {
                    sb.Append('\\');
                    sb.Append(c);
                }
                else if (c == '\b')
                    sb.Append("\\b");
                else if (c == '\t')
                    sb.Append("\\t");
                else if (c == '\n')
                    sb.Append("\\n");
                else if (c == '\f')
                    sb.Append("\\f");
                else if (c == '\r')
                    sb.Append("\\r");
                else
                {
                    if (Char.GetNumericValue(c) < Char.GetNumericValue(' '))
                    {
                        string t = new string(c, 1);
                        t = "000" + int.Parse(t, NumberStyles.HexNumber);
                        sb.Append("\\u" + t.Substring(t.Length - 4));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Removes the "" that JsonEnquote adds and undoes its escapes
        /// </summary>
        public static string JsonDequote(string s)
        {
            // Null or empty input gives an empty string.
            if (s == null || s.Length == 0)
            {
                return string.Empty;
            }

            char c, c1;
            int i;
            int len = s.Length;
            StringBuilder sb = new StringBuilder(len + 4);

            // Outer quotes are removed only when both ends have one; otherwise the string is
            // unescaped as it stands.
            if (len >= 2 && s[0] == '"' && s[len - 1] == '"')
            {
                s = s.Substring(1, len - 2);
                len = s.Length;
            }
            for (i = 0; i < len; i += 1)
            {
                c = s[i];
                // c1 is NUL past the end, so the lookahead never indexes out of range.
                c1 = (i + 1 < len) ? s[i + 1] : '\0';
                if (c == '\\')
                {
                    if (c1 == 'b' || c1 == 't' || c1 == 'n' || c1 == 'f' || c1 == 'r')
                    {
                        sb.Append(c1 == 'b' ? '\b' : c1 == 't' ? '\t' : c1 == 'n' ? '\n' : c1 == 'f' ? '\f' : '\r');
                        i++;
                    }
                    else if (c1 == 'u')
                    {
                        StringBuilder sb1 = new StringBuilder();
                        i += 2;
                        for (int k = 0; k < 4; k++)
                        {
                            sb1.Append(s[i]);
                            i++;
                        }
                        int t = int.Parse(sb1.ToString(), System.Globalization.NumberStyles.HexNumber);
                        sb.Append((Char)t);
                        i--;
                    }
                    else if (i + 1 < len)
                    {
                        // Any other escaped character is kept literally, which turns \" into " and
                        // \\ into \.
                        sb.Append(c1);
                        i++;
                    }
                    else
                    {
                        // A lone backslash at the very end is kept.
                        sb.Append(c);
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
