namespace ReceiptCapture.Core.Meetings;

/// <summary>The lifecycle status of a meeting.</summary>
public enum MeetingStatus
{
    /// <summary>The meeting is currently being recorded.</summary>
    Recording,
    /// <summary>The meeting was finalized normally.</summary>
    Completed,
    /// <summary>The meeting was abandoned without a clean shutdown and is being recovered.</summary>
    Recovered,
}
