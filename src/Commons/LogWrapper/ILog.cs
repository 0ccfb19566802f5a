/*
 * Logging interface with four levels; only Warn also takes an exception to report along with the
 * message.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper
{
    public interface ILog
    {
        void Debug(string message);

        void Info(string message);

        void Warn(string message);

        void Warn(string message, Exception exception);

        void Error(string message);
    }
}
