/*
 * Handles speaker edits on a transcript. Every name passes through Normalize, comparisons ignore
 * case through Same, and an incoming name is swapped for the spelling already in use, so one
 * person never shows up under two casings. Assign, Rename and Clear rewrite segments by replacing
 * each record with a copy, and they keep Transcript.Speakers in step themselves. Names builds a
 * de-duplicated list from both the roster and the segments.
 */
using System.Text.RegularExpressions;

namespace ReceiptCapture.Core.Meetings;

/// <summary>The vocabulary of speaker labels on a meeting transcript.
///
/// A label is just the speaker's name, in plain words. The underlying
/// data stays raw and replaceable: every change rewrites <see cref="Transcript.Segments"/>
/// through these rules, and <see cref="Transcript.Speakers"/> is only ever a derived index
/// built from what the transcript already says.</summary>
public static class SpeakerLabels
{
    /// <summary>Longest name a speaker can have after cleaning.</summary>
    public const int MaxNameLength = 60;

    /// <summary>Tidies a name the way every speaker action needs it: surrounding space trimmed,
    /// inner runs collapsed, control characters gone. Returns <c>null</c> when nothing is left,
    /// which means the speaker should be cleared rather than renamed.</summary>
    public static string? Normalize(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Tabs and line breaks are control characters but also whitespace, so they survive here
        // and become single spaces on the next line; other control characters are removed.
        var cleaned = new string(name.Where(c => !char.IsControl(c) || char.IsWhiteSpace(c)).ToArray());
        cleaned = Regex.Replace(cleaned.Trim(), @"\s+", " ");
        // The cut comes after collapsing, so the limit counts visible text, and TrimEnd drops a
        // space the cut may leave at the end.
        if (cleaned.Length > MaxNameLength) cleaned = cleaned[..MaxNameLength].TrimEnd();
        // A name made only of control characters ends up empty and returns null.
        return cleaned.Length == 0 ? null : cleaned;
    }

    /// <summary>Every speaker the transcript knows, without duplicates. Derived, so it can
    /// never disagree with the segments it describes.</summary>
    public static List<string> Names(Transcript transcript)
    {
        var names = new List<string>();
        void Add(string? raw)
        {
            var name = Normalize(raw);
            if (name != null && !names.Any(n => Same(n, name))) names.Add(name);
        }

        // Roster entries come first, so their order and spelling win over names found only on
        // segments.
        foreach (var s in transcript.Speakers) Add(s);
        foreach (var s in transcript.Segments) Add(s.Speaker);
        return names;
    }

    /// <summary>Lends an existing speaker's exact spelling when the new name matches one ignoring case —
    /// so suggestions and the roster never hold two spellings of the same person.</summary>
    private static string? Canonical(Transcript transcript, string? name)
    {
        if (name == null) return null;
        // Example: with "Alice" known, "alice" becomes "Alice"; an unknown name comes back as
        // given.
        return Names(transcript).FirstOrDefault(n => Same(n, name)) ?? name;
    }

    /// <summary>Gives the chosen lines a speaker. <paramref name="speaker"/> is an existing
    /// name, a new one, or empty to put them back to nobody. Returns how many lines changed.</summary>
    public static int Assign(Transcript transcript, IEnumerable<int> indexes, string? speaker)
    {
        var name = Canonical(transcript, Normalize(speaker));
        var changed = 0;
        // Duplicate indexes count once and out-of-range ones are skipped, so the return value
        // counts only real changes.
        foreach (var i in indexes.Distinct())
        {
            if (i < 0 || i >= transcript.Segments.Count) continue;
            var segment = transcript.Segments[i];
            // The comparison is exact, so a segment holding another casing of the same name is
            // rewritten to the canonical spelling and counted.
            if (string.Equals(segment.Speaker, name, StringComparison.Ordinal)) continue;
            transcript.Segments[i] = segment with { Speaker = name };
            changed++;
        }
        // Assigning nobody never removes a name from the roster; only Clear does that.
        if (name != null) Remember(transcript, name);
        return changed;
    }

    /// <summary>Renames a speaker everywhere. If the new name is already someone else, the two
    /// become one person — which is how "Speaker 2" gets fixed after the fact. Returns how many
    /// lines changed.</summary>
    public static int Rename(Transcript transcript, string from, string? to)
    {
        var oldName = Normalize(from);
        var newName = Normalize(to);
        // A blank new name does nothing here; clearing goes through Clear.
        if (oldName == null || newName == null) return 0;
        if (!Names(transcript).Any(n => Same(n, oldName))) return 0;
        // Excluding the old name lets a change of case alone, such as "bob" to "Bob", go through
        // instead of snapping back to the old spelling.
        newName = Names(transcript).FirstOrDefault(n => Same(n, newName) && !Same(n, oldName)) ?? newName;

        var changed = 0;
        for (var i = 0; i < transcript.Segments.Count; i++)
        {
            var segment = transcript.Segments[i];
            if (segment.Speaker != null && Same(segment.Speaker, oldName) &&
                !string.Equals(segment.Speaker, newName, StringComparison.Ordinal))
            {
                transcript.Segments[i] = segment with { Speaker = newName };
                changed++;
            }
        }

        var position = transcript.Speakers.FindIndex(n => Same(n, oldName));
        // Removing both names before inserting merges them into one roster entry: renaming
        // "Speaker 2" to a name already listed leaves that name once, near Speaker 2's old place.
        transcript.Speakers.RemoveAll(n => Same(n, oldName) || Same(n, newName));
        // A name found only on segments has position −1, which becomes 0, so the new name goes
        // first; the upper clamp keeps the index in range after removals.
        transcript.Speakers.Insert(Math.Min(Math.Max(position, 0), transcript.Speakers.Count), newName);
        return changed;
    }

    /// <summary>Puts every line belonging to someone back to nobody, and by default forgets that
    /// they exist at all. Returns how many lines changed.</summary>
    public static int Clear(Transcript transcript, string? speaker, bool keepName = false)
    {
        var name = Normalize(speaker);
        // A blank name clears nothing, so unlabelled segments are never matched.
        if (name == null) return 0;

        var changed = 0;
        for (var i = 0; i < transcript.Segments.Count; i++)
        {
            var segment = transcript.Segments[i];
            if (segment.Speaker == null || !Same(segment.Speaker, name)) continue;
            transcript.Segments[i] = segment with { Speaker = null };
            changed++;
        }
        // keepName leaves the roster entry so the speaker can still be picked later.
        if (!keepName) transcript.Speakers.RemoveAll(n => Same(n, name));
        return changed;
    }

    /// <summary>How many lines still have nobody against them.</summary>
    public static int UnlabeledCount(Transcript transcript) =>
        transcript.Segments.Count(s => s.Speaker == null);

    private static void Remember(Transcript transcript, string name)
    {
        if (!transcript.Speakers.Any(n => Same(n, name))) transcript.Speakers.Add(name);
    }

    private static bool Same(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
