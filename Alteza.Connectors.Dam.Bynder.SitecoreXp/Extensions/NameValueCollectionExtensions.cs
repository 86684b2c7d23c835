/*
 * Adds a Get overload that returns a default when a key is absent, and copies a
 * NameValueCollection into a SafeDictionary.
 */
using Sitecore.Collections;
using System.Collections.Specialized;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions
{
    public static class NameValueCollectionExtensions
    {
        public static string Get(this NameValueCollection collection, string name, string defaultValue)
        {
            // This calls the instance Get(string), not this extension, because instance methods
            // take precedence. An empty string is returned as is; only null is replaced by the
            // default.
            var value = collection.Get(name);
            return value == null ? defaultValue : value;
        }

        public static SafeDictionary<string> ToSafeDictionary(this NameValueCollection collection)
        {
            var dictionary = new SafeDictionary<string>();
            foreach (var key in collection.AllKeys)
            {
                // The indexer joins repeated values with commas, so a key added with "1" and then
                // "2" is stored as "1,2".
                dictionary.Add(key, collection[key]);
            }
            return dictionary;
        }
    }
}
