/*
 * Exception that carries only an optional message and adds nothing beyond the base Exception.
 */
using System;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Exceptions
{
    public class ConfigurationException : Exception
    {
        public ConfigurationException()
        {
        }

        public ConfigurationException(string message) : base(message)
        {
        }
    }
}
