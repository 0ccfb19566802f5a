/*
 * Codes passed with event-log messages; EventLogManager prints the member name in brackets.
 */
namespace IXVEVO.TouchpointAnalyticsClient.Commons
{
    public enum WindowsEventCodes
    {
        ERR_PROVIDER_WINDOWSUPDATES,
        WARN_UNABLETO_SECTION,
        WARN_UNABLE_WINDOWS_UPDATES,
        INF_UPDATE_LIST,
        InValidWindowsUpdate
    }
}
