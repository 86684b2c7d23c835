/*
 * Empty data-contract class; it carries no data of its own.
 */
using System.Runtime.Serialization;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Events
{
    [DataContract]
    public class ClearConfigurationCacheEvent
    {
    }
}
