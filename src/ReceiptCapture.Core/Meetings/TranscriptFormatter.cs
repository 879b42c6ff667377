/*
 * Tidies the speech engine's raw segments and writes a transcript as plain text: time stamps in
 * the same form as meeting lengths, the speaker when one is known, and the words.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ReceiptCapture.Core.Meetings;

/// <summary>Cleaning and plain-text export of transcripts.</summary>
public static class TranscriptFormatter
{
    /// <summary>A segment that is only a bracketed or parenthesised tag: "[BLANK_AUDIO]", "(music)", "[ Silence ]".</summary>
    private static readonly Regex NonSpeech = new(@"^\s*(\[[^\]]*\]|\([^)]*\)|\*[^*]*\*)\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Trims each segment and drops the empty ones and the engine's non-speech markers, keeping
    /// the order; a silent recording comes out with no segments at all.
    /// </summary>
    public static List<TranscriptSegment> Clean(List<TranscriptSegment> raw) =>
        raw.Select(s => s with { Text = s.Text.Trim() })
           .Where(s => s.Text.Length > 0 && !NonSpeech.IsMatch(s.Text))
           .ToList();

    /// <summary>"2:05", or "1:02:05" past an hour.</summary>
    public static string TimeStamp(double seconds) => MeetingFormat.Duration(TimeSpan.FromSeconds(Math.Floor(Math.Max(0, seconds))));

    /// <summary>The title and date, then a line per segment: time, speaker when known, text.</summary>
    public static string ToExportText(Meeting meeting, Transcript transcript)
    {
        var sb = new StringBuilder();
        sb.AppendLine(meeting.Title);
        sb.AppendLine(meeting.StartedAt.ToString("f", CultureInfo.CurrentCulture));
        sb.AppendLine();
        foreach (var segment in transcript.Segments)
            sb.AppendLine(Line(segment));
        return sb.ToString();
    }

    internal static string Line(TranscriptSegment segment) =>
        string.IsNullOrWhiteSpace(segment.Speaker)
            ? $"[{TimeStamp(segment.StartSeconds)}] {segment.Text}"
            : $"[{TimeStamp(segment.StartSeconds)}] {segment.Speaker}: {segment.Text}";
}
