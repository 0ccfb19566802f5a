/*
 * Gives each type an IEventLog backed by that type's standard-error logger, so event entries land
 * in the same stream as ordinary log lines.
 */
using System;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper
{
    public static class EventLogManager
    {
        public static IEventLog GetEventLogWrapper(Type type)
        {
            return new LogEventLog(LogManager.GetLogger(type));
        }

        /// <summary>
        /// There is no Windows event log here: each entry goes with its code to the type's log.
        /// </summary>
        private class LogEventLog : IEventLog
        {
            private readonly ILog _log;

            public LogEventLog(ILog log)
            {
                _log = log;
            }

            public void LogWindowsEventInformation(string message, WindowsEventCodes code)
            {
                // Interpolating the enum gives its member name, e.g. "[INF_UPDATE_LIST] message"
                // at INFO level; errors go the same way at ERROR level.
                _log.Info($"[{code}] {message}");
            }

            public void LogWindowsEventError(string message, WindowsEventCodes code)
            {
                _log.Error($"[{code}] {message}");
            }
        }
    }
}
