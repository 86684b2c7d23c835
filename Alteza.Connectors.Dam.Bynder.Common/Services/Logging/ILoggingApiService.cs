/*
 * Contract for sending one log entry, with optional date, source, stack trace and exception type,
 * to a remote logging API.
 */
using System;

namespace Alteza.Connectors.Dam.Bynder.Common.Services.Logging
{
    public interface ILoggingApiService : IBaseApiService
    {
        void Log(string apiKey, string message, DateTime? date = null, string source = null, string stackTrace = null, string exceptionType = null);
    }
}
