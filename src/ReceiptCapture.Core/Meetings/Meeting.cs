/*
 * Holds a meeting's stored details together with its bindable display state. Setters go through
 * SetProperty and also raise change notifications for the computed properties that depend on them
 * (DurationText, IsRecording, IsRecovered, NoTranscript), which are left out of the JSON. StartNew
 * creates a meeting in the Recording status with a default title. MeetingFormat supplies both the
 * duration text and that title.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace ReceiptCapture.Core.Meetings;

/// <summary>One captured meeting. Stored on disk together with its audio.</summary>
public sealed class Meeting : ObservableObject
{
    /// <summary>Also the name of the folder the meeting is saved in.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Local time, not UTC; the store sorts meetings by it.
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.Now;

    private string _title = "";
    public string Title
    {
        get => _title;
        // Null becomes an empty string, so Title is never null, even after deserialising a null
        // title.
        set => SetProperty(ref _title, value ?? "");
    }

    private string _notes = "";
    public string Notes
    {
        get => _notes;
        set => SetProperty(ref _notes, value ?? "");
    }

    private double _durationSeconds;
    public double DurationSeconds
    {
        get => _durationSeconds;
        // DurationText is announced only when the value actually changed.
        set { if (SetProperty(ref _durationSeconds, value)) OnPropertyChanged(nameof(DurationText)); }
    }

    /// <summary>
    /// The store builds the audio path from this name, and the sealed path adds ".aegis" to it.
    /// </summary>
    public string AudioFileName { get; set; } = "audio.wav";

    /// <summary>Whether other people's voices were being recorded too, or just the microphone.</summary>
    public bool IncludedComputerAudio { get; set; }

    /// <summary>
    /// Defaults to Completed, so details without a status load as finished rather than being
    /// recovered.
    /// </summary>
    private MeetingStatus _status = MeetingStatus.Completed;
    public MeetingStatus Status
    {
        get => _status;
        set
        {
            if (SetProperty(ref _status, value))
            {
                OnPropertyChanged(nameof(IsRecording));
                OnPropertyChanged(nameof(IsRecovered));
            }
        }
    }

    // Remembered on the meeting itself too, so finding out a meeting has a transcript
    // doesn't mean reading its transcript file out of every folder.
    private bool _hasTranscript;
    public bool HasTranscript
    {
        get => _hasTranscript;
        set { if (SetProperty(ref _hasTranscript, value)) OnPropertyChanged(nameof(NoTranscript)); }
    }

    [JsonIgnore] public bool NoTranscript => !HasTranscript;
    [JsonIgnore] public string DurationText => MeetingFormat.Duration(TimeSpan.FromSeconds(DurationSeconds));
    [JsonIgnore] public bool IsRecording => Status == MeetingStatus.Recording;
    [JsonIgnore] public bool IsRecovered => Status == MeetingStatus.Recovered;

    /// <summary>
    /// A meeting still in this Recording status when the store next loads it is marked Recovered.
    /// </summary>
    public static Meeting StartNew(DateTime now, bool includedComputerAudio) => new()
    {
        StartedAt = now,
        Title = MeetingFormat.DefaultTitle(now),
        IncludedComputerAudio = includedComputerAudio,
        Status = MeetingStatus.Recording,
    };
}

public static class MeetingFormat
{
    /// <summary>Minutes and seconds for a meeting under an hour, h:mm:ss beyond that.</summary>
    public static string Duration(TimeSpan time)
    {
        // Negative spans show as "0:00".
        if (time < TimeSpan.Zero) time = TimeSpan.Zero;
        // TotalHours is truncated and not capped at 24: 3725 seconds gives "1:02:05", while 125
        // seconds gives "2:05".
        var hours = (int)time.TotalHours;
        return hours > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{hours}:{time.Minutes:00}:{time.Seconds:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{time.Minutes}:{time.Seconds:00}");
    }

    /// <summary>
    /// Uses the invariant culture with 24-hour time, so the title looks the same under any locale.
    /// </summary>
    public static string DefaultTitle(DateTime start) =>
        "Meeting " + start.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
}
