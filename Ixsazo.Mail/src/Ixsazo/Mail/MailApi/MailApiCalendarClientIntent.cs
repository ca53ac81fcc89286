namespace Ixsazo.Mail.MailApi;

/// <summary>
/// Defines event actions that were taken.
/// </summary>
public enum MailApiCalendarClientIntent
{
    /// <summary>There were no action changes made to the event.</summary>
    None = 0,

    /// <summary>Not supported.</summary>
    Manager = 1,

    /// <summary>Not supported.</summary>
    Delegate = 2,

    /// <summary>Not supported.</summary>
    DeletedWithNoResponse = 4,

    /// <summary>Not supported.</summary>
    RespondedTentatively = 8,

    /// <summary>Not supported.</summary>
    RespondedAccepted = 16,

    /// <summary>Not supported.</summary>
    RespondedDeclined = 32,

    /// <summary>Start time of the event has been revised.</summary>
    ModifiedStartTime = 64,

    /// <summary>End time of the event has been revised.</summary>
    ModifiedEndTime = 128,

    /// <summary>Location of the event has been revised.</summary>
    ModifiedLocation = 256,

    /// <summary>Not supported.</summary>
    RespondedException = 512,

    /// <summary>The event has been canceled.</summary>
    Cancelled = 1024,

    /// <summary>Not supported.</summary>
    ExceptionCancelled = 2048
}
