/*
 * String helpers for XML text and for choosing fallback values. Two methods filter characters with
 * XmlConvert.IsXmlChar and escape markup with SecurityElement.Escape. The others choose a result
 * based on whether an input is zero or blank.
 */
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions
{
	public static class StringExtensions
	{
        public static string RemoveInvalidXmlChars(this string str)
        {
            // Surrogate halves, as in emoji, fail IsXmlChar, so they are dropped as well.
            if (string.IsNullOrEmpty(str)) { return str; }
            // Drops characters not allowed in XML, then escapes markup characters, so "a<b"
            // becomes "a&lt;b".
            return SecurityElement.Escape(new string(str.Where(c => XmlConvert.IsXmlChar(c)).ToArray()));
        }

        /// <summary>
        /// This works the other way from RemoveInvalidXmlChars. Valid characters are escaped one at
        /// a time, and invalid ones are kept as they are, so "a&lt;" plus U+0001 becomes
        /// "a&amp;lt;" followed by U+0001.
        /// </summary>
        public static string EscapeInvalidXmlChars(this string str)
        {
            if (string.IsNullOrEmpty(str)) { return str; }

            var sb = new StringBuilder();
            str.ToList().ForEach(c =>
                {
                    if (XmlConvert.IsXmlChar(c))
                        sb.Append(SecurityElement.Escape(c.ToString()));
                    else
                        sb.Append(c);
                }
             );
            return sb.ToString();
        }

        /// <summary>
        /// Returns result unless input is 0, in which case it returns null. The string overload
        /// does the same for null or whitespace input.
        /// </summary>
        public static string ReturnIfNotEmptyOrZero(this string result, int input)
        {
            return input.Equals(0) ? null : result;
        }

        public static string ReturnIfNotEmptyOrZero(this string result, string input)
        {
            return string.IsNullOrWhiteSpace(input) ? null : result;
        }

        /// <summary>
        /// Checks str first and then each argument in order, returning the first one that is not
        /// blank. If every value is null or whitespace, it returns null.
        /// </summary>
        public static string ReturnFirstNotEmpty(this string str, params string[] strings)
        {
            if (!string.IsNullOrWhiteSpace(str))
                return str;

            foreach (var s in strings)
            {
                if (!string.IsNullOrWhiteSpace(s))
                    return s;
            }

            return null;
        }
    }
}
