/*
 * Holds one spoken line. Its index, time text and text are fixed at construction, and the speaker
 * can be set later; SpeakerText, HasSpeaker and NoSpeaker are derived from the speaker for
 * display.
 */
using ReceiptCapture.Core;

namespace ReceiptCapture.ViewModels;

/// <summary>
/// One spoken line, shown under a timestamp.
/// </summary>
public sealed class TranscriptLine : ObservableObject
{
    public TranscriptLine(int index, string timeText, string text, string? speaker)
    {
        Index     = index;
        TimeText  = timeText;
        Text      = text;
        _speaker  = speaker;
    }

    public int    Index    { get; }
    public string TimeText { get; }
    public string Text     { get; }

    private string? _speaker;

    /// <summary>Who is talking, or null if not known.</summary>
    public string? Speaker
    {
        get => _speaker;
        set
        {
            // The three derived properties are raised again only when the speaker really changes,
            // for example from null to a name.
            if (SetProperty(ref _speaker, value))
            {
                OnPropertyChanged(nameof(SpeakerText));
                OnPropertyChanged(nameof(HasSpeaker));
                OnPropertyChanged(nameof(NoSpeaker));
            }
        }
    }

    public string SpeakerText => _speaker ?? "";
    public bool   HasSpeaker  => _speaker is not null;
    public bool   NoSpeaker   => _speaker is null;
}
