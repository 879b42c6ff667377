/*
 * A transcript is an ordered list of immutable segments plus a speaker roster, the model name and
 * a creation time. The store saves the whole object as transcript.json, and edits replace segments
 * by index instead of changing them.
 */
namespace ReceiptCapture.Core.Meetings;

/// <summary>One stretch of recognised speech, with when it was said and who said it (if known).</summary>
public sealed record TranscriptSegment(double StartSeconds, double EndSeconds, string Text, string? Speaker = null);

/// <summary>A meeting's transcript. Saved separately from the audio, and fully replaceable —
/// nothing here is locked to the audio it was made from.</summary>
public sealed class Transcript
{
    public List<TranscriptSegment> Segments { get; set; } = new();

    /// <summary>Distinct speaker labels, in the order they first appear.</summary>
    public List<string> Speakers { get; set; } = new();

    /// <summary>Which model produced this text, so a replaced model can be re-run later.</summary>
    public string Model { get; set; } = "";

    public DateTime CreatedAt { get; set; } = DateTime.Now;
}
