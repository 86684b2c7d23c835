/*
 * Looks up and removes SafeDictionary entries by scanning the keys for an ordinal match that
 * ignores case. The first key in enumeration order wins. A missing key makes GetValue return null
 * and RemoveIgnoreCase do nothing.
 */
using Sitecore.Collections;
using System;
using System.Linq;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions
{
	public static class SafeDictionaryExtensions
	{
		public static string GetValue(this SafeDictionary<string> dictionary, string key)
		{
			foreach (var dictionaryKey in dictionary.Keys)
			{
				if (dictionaryKey.Equals(key, StringComparison.OrdinalIgnoreCase))
				{
					return dictionary[dictionaryKey];
				}
			}
			return null;
		}

		public static void RemoveIgnoreCase(this SafeDictionary<string> dictionary, string key)
		{
			var dictionaryKey = dictionary.Keys.FirstOrDefault(s => s.Equals(key, System.StringComparison.OrdinalIgnoreCase));
			if (dictionaryKey == null)
				return;

			dictionary.Remove(dictionaryKey);
		}
	}
}
