/*
 * Writes log messages to the Sitecore log and can also send a copy to a remote logging API. The
 * remote copy is sent only when RemoteLoggingEnabled is true and LoggingApiService reports
 * EndpointSet. Both of those settings and ApiKey are assigned from outside, by
 * ConnectorConfigurationService.LoadConfiguration. Each message is prefixed with the product
 * version, the level, a timestamp and the calling type and method.
 */
using Alteza.Connectors.Dam.Bynder.Common;
using Alteza.Connectors.Dam.Bynder.Common.Services.Logging;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;

namespace Alteza.Connectors.Dam.Bynder.SitecoreXp.Services
{
    /// <summary>
    /// Writes every message to the Sitecore log and also sends it remotely when enabled and an
    /// endpoint is set.
    /// </summary>
    public class SitecoreLoggingService : ILoggingService
    {
        /// <summary>
        /// Static, so one cached value is shared by all instances. Two threads using it for the
        /// first time may both compute it, and each stores the same value.
        /// </summary>
        private static String assemblyVersion;

        public ILoggingApiService LoggingApiService { get; private set; }

        public bool RemoteLoggingEnabled { get; set; }
        public String ApiKey { get; set; }

        public SitecoreLoggingService(ILoggingApiService loggingApiService)
        {
            LoggingApiService = loggingApiService;
        }

        /// <summary>
        /// The remote call gets the exception's message inside the text, plus its stack trace and
        /// type name as separate values. The local log gets only the message.
        /// </summary>
        public void LogError(string message, Exception ex = null, [CallerMemberName] string callerMethod = "")
        {
            if (RemoteLoggingEnabled)
            {
                if (LoggingApiService?.EndpointSet == true)
                {
                    LoggingApiService.Log(
                        ApiKey,
                        FormatMessage("Error", message, callerMethod, ex?.Message),
                        DateTime.Now,
                        callerMethod,
                        ex?.StackTrace,
                        ex?.GetType().ToString()
                        );
                }
            }
            // Local logging happens whether or not remote logging succeeds or is enabled.
            Sitecore.Diagnostics.Log.Error(FormatMessage("Error", message, callerMethod, ex?.Message), this);
        }

        public void LogInfo(string message, [CallerMemberName] string callerMethod = "")
        {
            if (RemoteLoggingEnabled)
            {
                if (LoggingApiService?.EndpointSet == true)
                {
                    // "INFO" fills the slot where LogError passes the exception type name. No
                    // stack trace is sent.
                    LoggingApiService.Log(ApiKey, FormatMessage("Info", message, callerMethod), DateTime.Now, callerMethod, null, "INFO");
                }
            }
            Sitecore.Diagnostics.Log.Info(FormatMessage("Info", message, callerMethod), this);
        }

        private String FormatMessage(String type, String message, String callerMethod, String exception = null)
        {
            // Frame 2 skips FormatMessage and LogError/LogInfo to reach the caller; adding a
            // wrapper layer would shift it.
            var frame = new StackFrame(2);
            var method = frame.GetMethod();
            var callerType = method.ReflectedType.FullName;
            // The timestamp uses the sortable "s" pattern (yyyy-MM-ddTHH:mm:ss). The exception
            // text follows a space, so with no exception the message ends in a trailing space.
            return $"[Alteza.Connectors.Dam.Bynder][{GetAssemblyVersion()}] {type.ToUpper()} ({DateTime.Now:s}) in method '{callerType}.{callerMethod}': {message} {exception}";
        }

        private String GetAssemblyVersion()
        {
            if (assemblyVersion == null)
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Reads ProductVersion from the file version info of the assembly file on disk,
                // not the assembly's own version number.
                assemblyVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion;
            }
            return assemblyVersion;
        }
    }
}
