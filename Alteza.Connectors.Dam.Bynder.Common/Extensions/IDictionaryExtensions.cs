/*
 * Turns a string dictionary into a URL query string, escaping each key and value and sorting by
 * key so that equal dictionaries always give the same text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alteza.Connectors.Dam.Bynder.Common.Extensions
{
    public static class IDictionaryExtensions
    {
        public static string ToQueryString(this IDictionary<string, string> dictionary)
        {
            // A null or empty dictionary gives null, not an empty string, so callers check the
            // count before appending a "?".
            if (dictionary == null || dictionary.Count == 0)
                return null;

            // For example, {"b": "x y", "a": "1"} becomes "a=1&b=x%20y".
            var array = (from key in dictionary.Keys
                         orderby key
                         select $"{Uri.EscapeDataString(key)}={Uri.EscapeDataString(dictionary[key])}").ToArray();
            return string.Join("&", array);
        }
    }
}
