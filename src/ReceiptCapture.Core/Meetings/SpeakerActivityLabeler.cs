/*
 * Labels each transcript segment by averaging the two streams' levels over the half-second windows
 * it covers. A segment becomes "You" when the microphone dominates, "Other participants" when
 * computer audio does, and otherwise stays unlabelled. Apply replaces segments in the list, since
 * they are immutable records, and tallies the outcomes in AutoLabelResult. It then adds any label
 * it used to the transcript's Speakers list.
 */
namespace ReceiptCapture.Core.Meetings;

/// <summary>What an automatic pass managed to do about labelling.</summary>
public sealed record AutoLabelResult(int Labeled, int Unclear);

/// <summary>Applies "You" / "Other participants" guesses to a transcript from the captured speaker activity.
///
/// Deliberately conservative: a label is only applied when one stream alone carried sound, or is clearly
/// louder than the other. Anything ambiguous stays unlabelled, which is better than a wrong label — a wrong
/// speaker label is worse than no label at all, because it looks authoritative.</summary>
public static class SpeakerActivityLabeler
{
    public const string YouLabel = "You";
    public const string OthersLabel = "Other participants";

    /// <summary>0–1 amplitude below which a window counts as silence. Microphone noise floors sit under this;
    /// speech does not.</summary>
    private const double SilenceLevel = 0.02;

    /// <summary>One stream has to be at least this many times louder than the other to call it.</summary>
    private const double ClearlyLouder = 2.5;

    /// <summary>Labels the segments in <paramref name="transcript"/> from <paramref name="activity"/>.
    /// Segments that already carry a speaker are left alone unless <paramref name="overwrite"/> is set.</summary>
    public static AutoLabelResult Apply(Transcript transcript, SpeakerActivity activity, bool overwrite = false)
    {
        int labeled = 0, unclear = 0;
        var windows = activity.Count;
        // With no recorded windows nothing is labelled, and nothing counts as unclear, even when
        // the transcript has segments.
        if (windows == 0) return new AutoLabelResult(0, 0);

        for (var i = 0; i < transcript.Segments.Count; i++)
        {
            var segment = transcript.Segments[i];
            // Already labelled segments are skipped and counted neither way unless overwrite is
            // set.
            if (segment.Speaker != null && !overwrite) continue;

            var decision = Decide(segment, activity, windows);
            if (decision == null) { unclear++; continue; }

            transcript.Segments[i] = segment with { Speaker = decision };
            labeled++;
        }

        if (labeled > 0)
        {
            // Make sure the names the guesses used are on the transcript's roster, so the rename
            // and target lists can offer them (they're built from what the transcript already holds).
            foreach (var name in new[] { YouLabel, OthersLabel })
            {
                var used = transcript.Segments.Any(s => s.Speaker == name);
                var known = transcript.Speakers.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                // A name is added only if some segment carries it and the roster lacks it in every
                // casing; this also covers labels left by an earlier run.
                if (used && !known) transcript.Speakers.Add(name);
            }
        }

        return new AutoLabelResult(labeled, unclear);
    }

    /// <summary>Compares the two streams over the windows a segment overlaps.
    /// Returns null where it can't say — the segment stays unlabelled.</summary>
    private static string? Decide(TranscriptSegment segment, SpeakerActivity activity, int windows)
    {
        // Example: a segment from 1.2 s to 2.6 s gives first = floor(2.4) = 2 and last = ceil(5.2)
        // − 1 = 5, so windows 2 to 5, covering 1.0 s to 3.0 s.
        var first = (int)Math.Floor(segment.StartSeconds / SpeakerActivity.WindowSeconds);
        var last = (int)Math.Ceiling(segment.EndSeconds / SpeakerActivity.WindowSeconds) - 1;
        first = Math.Max(first, 0);
        // A zero-length or reversed segment still gets its start window, and one starting past the
        // track's end gives first > last and returns null.
        last = Math.Min(Math.Max(last, first), windows - 1);
        if (first > last) return null;

        double mic = 0, computer = 0;
        for (var i = first; i <= last; i++)
        {
            mic += SpeakerActivity.Level(activity.Mic[i]);
            computer += SpeakerActivity.Level(activity.Computer[i]);
        }
        var span = last - first + 1;
        // Averaging is done on amplitudes, after Level has squared the stored bytes back.
        mic /= span;
        computer /= span;

        // A stream is heard when its level is at or above the silence threshold.
        var micHeard = mic >= SilenceLevel;
        var computerHeard = computer >= SilenceLevel;
        if (!micHeard && !computerHeard) return null;   // both silent: leave it unlabelled

        // Only one stream carried sound over this stretch: that stream's side was talking.
        if (micHeard && !computerHeard) return YouLabel;
        if (computerHeard && !micHeard) return OthersLabel;

        // Both carried sound: call it only when one is well ahead.
        if (mic >= computer * ClearlyLouder) return YouLabel;
        if (computer >= mic * ClearlyLouder) return OthersLabel;

        return null;
    }
}
