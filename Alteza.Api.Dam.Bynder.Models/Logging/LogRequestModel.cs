using System;

namespace Alteza.Api.Dam.Bynder.Models.Logging
{
    /// <summary>
    /// Provides the model of one remote log entry.
    /// </summary>
    public class LogRequestModel
    {
        public DateTime Date { get; set; }

        public string Message { get; set; }

        public string ExceptionType { get; set; }

        public string Source { get; set; }

        public string StackTrace { get; set; }
    }
}
