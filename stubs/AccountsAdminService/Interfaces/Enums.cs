// Stand-in for the accounts data service client library's result and status enums.
using System.ComponentModel;

namespace AccountsAdminService.Interfaces
{
    public enum ServiceResultMessageEnum
    {
        [Description("Success")]
        Success,
        [Description("An error occurred")]
        AnError,
        [Description("Connection error")]
        ConnectionError,
        [Description("Access denied")]
        AccessDenied,
        [Description("Database error")]
        DatabaseError,
        [Description("Not connected")]
        NotConnected,
        [Description("Not found")]
        NotFound,
        [Description("Settings error")]
        SettingsError,
        [Description("Service error")]
        ServiceError,
        [Description("Not supported")]
        Unsupported
    }

    /// <summary>
    /// The first five follow the data service's own states; Started is the same state as Running.
    /// </summary>
    public enum ServiceStatusEnum
    {
        [Description("Unknown")]
        Unknown,
        [Description("Stopped")]
        Stopped,
        [Description("Starting")]
        Starting,
        [Description("Stopping")]
        Stopping,
        [Description("Running")]
        Running,
        Started = Running,
        [Description("Disconnected")]
        Disconnected,
        [Description("Connecting")]
        Connecting,
        [Description("Unavailable")]
        Unavailable,
        [Description("Error")]
        Error
    }
}
