/*
 * Holds two parallel byte lists, one per capture stream, with one entry per half-second window.
 * Add appends to both lists together. Quantize packs a 0–1 peak into a byte on a square-root
 * scale, and Level squares it back; SpeakerActivityLabeler reads the track through Count, Mic,
 * Computer and Level.
 */
namespace ReceiptCapture.Core.Meetings;

/// <summary>Who was talking over the course of a meeting, built while recording: a running peak level for
/// each of the two capture streams — the microphone, and whatever is playing on the computer — per
/// half-second window.
///
/// This isn't a voice or face analysis of any kind. It only compares how loud each stream was at a given
/// moment. The aim is pulling a "You" out of plain level comparisons so the most common speaker, on almost
/// every meeting, doesn't have to be labelled by hand. Anything it isn't sure about stays unlabelled.</summary>
public sealed class SpeakerActivity
{
    /// <summary>Each window is half a second, so a running peak over one is collected every 500 ms.
    /// (A window is a span of this many seconds of recording time.)</summary>
    public const double WindowSeconds = 0.5;

    /// <summary>One byte per window for each stream, as made by <see cref="Quantize"/>. Silence stays
    /// exactly zero.</summary>
    public List<byte> Mic { get; set; } = new();
    public List<byte> Computer { get; set; } = new();

    /// <summary>Normalises a raw peak (0–1 amplitude) into the stored byte.
    ///
    /// Square-root companding: ordinary speech sits low (a few hundredths) while a loud peak is closer
    /// to 1, so a linear byte collapses all of speech into a handful of values near zero and throws the
    /// contrast away. sqrt gives speech the resolution. <see cref="Level"/> undoes it.</summary>
    public static byte Quantize(float peak)
    {
        var amplitude = Math.Clamp(peak, 0f, 1f);
        // Example: a peak of 0.04 has a square root of 0.2, times 255 gives 51, where a linear
        // scale would give about 10; peaks outside 0–1 are clamped first.
        return (byte)Math.Round(Math.Clamp(Math.Sqrt(amplitude), 0.0, 1.0) * 255.0);
    }

    /// <summary>The amplitude a stored byte stands for, back in 0..1 — inverting <see cref="Quantize"/>.</summary>
    public static double Level(byte stored)
    {
        var raw = stored / 255.0;
        // The round trip is approximate: 51 comes back as 0.2 squared, 0.04, but nearby peaks that
        // round to the same byte become equal.
        return raw * raw;
    }

    /// <summary>Records one window's peak from each stream.</summary>
    public void Add(float micPeak, float computerPeak)
    {
        Mic.Add(Quantize(micPeak));
        Computer.Add(Quantize(computerPeak));
    }

    /// <summary>
    /// The shorter list bounds the usable windows, so reads never run past the end of either list.
    /// </summary>
    public int Count => Math.Min(Mic.Count, Computer.Count);
}
