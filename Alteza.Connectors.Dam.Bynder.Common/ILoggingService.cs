/*
 * Logging contract used by the API services; the compiler fills callerMethod with the calling
 * member's name.
 */
using System.Runtime.CompilerServices;

namespace Alteza.Connectors.Dam.Bynder.Common
{
    public interface ILoggingService
    {
        void LogInfo(string message, [CallerMemberName] string callerMethod = "");
        void LogError(string message, System.Exception ex = null, [CallerMemberName] string callerMethod = "");
    }
}
