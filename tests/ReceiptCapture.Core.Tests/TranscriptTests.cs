/*
 * Checks TranscriptFormatter.Clean, which drops blank and bracketed or parenthesized noise
 * segments and trims the rest. The cleaned transcript is then exported as text and as a Word file,
 * and both must hold the same timestamped lines. Also covers how TimeStamp formats a number of
 * seconds.
 */
using System.IO.Compression;
using ReceiptCapture.Core.Comparison;
using ReceiptCapture.Core.Meetings;

namespace ReceiptCapture.Core.Tests;

public class TranscriptTests
{
    /// <summary>
    /// Noise markers, whitespace-only text and padded speech; only the two real lines should
    /// survive Clean.
    /// </summary>
    private static readonly List<TranscriptSegment> Raw = new()
    {
        new(0, 2, " [BLANK_AUDIO]"),
        new(2, 5, "  Good morning, everyone. "),
        new(5, 6, "(music)"),
        new(6, 7, "[ Silence ]"),
        new(65, 70, "Let's start with the budget.", "Sam"),
        new(3725, 3730, "   "),
    };

    [Fact]
    public void A_raw_transcript_is_cleaned_and_exported_as_text_and_as_word()
    {
        using var temp = new TempFolder();
        var meeting = new Meeting { Title = "Board", Notes = "Bring the Q3 figures", StartedAt = new DateTime(2026, 12, 1, 9, 0, 0), DurationSeconds = 75 };
        var transcript = new Transcript { Segments = TranscriptFormatter.Clean(Raw) };

        var text = TranscriptFormatter.ToExportText(meeting, transcript);
        TranscriptDocx.Write(temp.File("t.docx"), meeting, transcript, includeNotes: true);
        // The written file is read back with the same DocxText reader the comparison code uses,
        // one string per paragraph.
        var paragraphs = DocxText.ReadParagraphs(temp.File("t.docx"));

        Assert.Equal(new[] { "Good morning, everyone.", "Let's start with the budget." }, transcript.Segments.Select(s => s.Text));
        Assert.StartsWith("Board", text);
        Assert.Contains("[0:02] Good morning, everyone.", text);
        // A start of 65 seconds prints as 1:05, and a segment with a speaker gets the name and a
        // colon before its text.
        Assert.Contains("[1:05] Sam: Let's start with the budget.", text);
        Assert.Equal("Board", paragraphs[0]);
        Assert.Contains("Bring the Q3 figures", paragraphs);
        Assert.Contains("[1:05] Sam: Let's start with the budget.", paragraphs);
        using var zip = ZipFile.OpenRead(temp.File("t.docx"));
        Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
    }

    [Fact]
    public void A_silent_recording_has_no_segments_and_long_times_show_hours()
    {
        Assert.Empty(TranscriptFormatter.Clean(new List<TranscriptSegment> { new(0, 30, "[BLANK_AUDIO]"), new(30, 31, "") }));
        // 3725.7 seconds is 1 hour, 2 minutes and 5 seconds. Fractions are dropped, not rounded,
        // so 59.9 stays 0:59, and an hours field shows only when there are hours.
        Assert.Equal("1:02:05", TranscriptFormatter.TimeStamp(3725.7));
        Assert.Equal("0:59", TranscriptFormatter.TimeStamp(59.9));
    }
}
