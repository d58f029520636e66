/*
 * Extension helpers that convert strings to and from Base64, with UTF-8 as the default encoding.
 */
using System;
using System.Text;

namespace CymeVex.PlugIns.Episerver
{
    public static class StringExtensions
    {
        public static string ToBase64(this string text)
        {
            return ToBase64(text, Encoding.UTF8);
        }
        public static string ToBase64(this string text, Encoding encoding)
        {
            // Null and empty input are returned unchanged rather than encoded.
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }
            return Convert.ToBase64String(encoding.GetBytes(text));
        }

        public static bool TryParseBase64(this string text, out string decodedText)
        {
            return TryParseBase64(text, Encoding.UTF8, out decodedText);
        }
        public static bool TryParseBase64(this string text, Encoding encoding, out string decodedText)
        {
            // Empty input returns false and passes the input through as decodedText, so it is null
            // or empty. Malformed Base64 or a decoding failure returns false with null.
            if (string.IsNullOrEmpty(text))
            {
                decodedText = text;
                return false;
            }
            try
            {
                var bytes = Convert.FromBase64String(text);
                decodedText = encoding.GetString(bytes);
                return true;
            }
            catch (Exception)
            {
                decodedText = null;
                return false;
            }
        }
    }
}
