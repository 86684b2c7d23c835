/*
 * Picks the configuration whose FieldId matches the field's ID, ignoring case. If no entry
 * matches, it falls back to the entry whose FieldId is "global". A null array yields null, and so
 * does a missing global entry.
 */
using Alteza.Api.Dam.Bynder.Models.Configuration;
using Sitecore.Data.Fields;
using System.Linq;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Extensions
{
	public static class FieldConfigurationExtensions
	{
		public static FieldConfiguration GetActiveConfiguration(this FieldConfiguration[] fieldConfigurations, Field field)
		{
			if (fieldConfigurations != null && fieldConfigurations.Any(c => c.FieldId.Equals(field.ID.ToString(), System.StringComparison.OrdinalIgnoreCase)))
			{
				return fieldConfigurations?.FirstOrDefault(c => c.FieldId.Equals(field.ID.ToString(), System.StringComparison.OrdinalIgnoreCase));
			}
			else
			{
				// If no field specific configuration, fallback to global configuration
				return fieldConfigurations?.FirstOrDefault(c => c.FieldId.Equals("global", System.StringComparison.OrdinalIgnoreCase));
			}
		}
	}
}
