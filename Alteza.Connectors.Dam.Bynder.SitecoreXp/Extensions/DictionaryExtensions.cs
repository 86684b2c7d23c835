using System.Collections.Generic;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions
{
    /// <summary>
    /// Dictionary extensions
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Returns <see cref="TValue"/> from dictionary if exist or default of <see cref="TValue"/>
        /// </summary>
        /// <typeparam name="TValue">Type of <see cref="TValue"/></typeparam>
        /// <param name="dictionary">This dictionary</param>
        /// <param name="key">Provided key</param>
        /// <returns> Returns <see cref="TValue"/> if exist or default of <see cref="TValue"/> </returns>
        public static TValue GetValue<TValue>(this Dictionary<string, TValue> dictionary, string key)
        {
            // A null dictionary gives default instead of throwing; a null key still reaches
            // TryGetValue.
            if (dictionary?.TryGetValue(key, out var value) == true)
            {
                return value;
            }

            return default;
        }
    }
}
