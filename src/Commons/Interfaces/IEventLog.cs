/*
 * Interface for writing a message tagged with a WindowsEventCodes value, at information or error
 * level.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces
{
    public interface IEventLog
    {
        void LogWindowsEventInformation(string message, WindowsEventCodes code);

        void LogWindowsEventError(string message, WindowsEventCodes code);
    }
}
