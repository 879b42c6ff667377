/*
 * Finds a whisper model file, then runs Whisper.net over a WAV on a thread-pool thread, collecting
 * timed segments and passing them through TranscriptFormatter.Clean into a Transcript. FindModel
 * looks next to the executable first and then in AppPaths.ModelsDir, and IsAvailable repeats that
 * lookup every time it is read. TranscribeAsync resolves the model and hands the work to
 * TranscribeCoreAsync. If the native library fails, it rethrows the error with a report on which
 * whisper.dll copies exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ReceiptCapture.Core.Meetings;

namespace ReceiptCapture.Services;

/// <summary>Turns a recorded WAV into a timestamped <see cref="Transcript"/> with whisper.cpp.</summary>
public sealed class TranscriptionService
{
    /// <summary>
    /// The same name is used to locate the model file and is stamped as the Model of every
    /// transcript produced.
    /// </summary>
    public const string ModelFileName = "ggml-small.en-q5_1.bin";

    /// <summary>The model file that will be used, or null if none is installed.</summary>
    public static string? FindModel()
        => new[] { Path.Combine(AppContext.BaseDirectory, "models", ModelFileName),
                   Path.Combine(AppPaths.ModelsDir, ModelFileName) }.FirstOrDefault(File.Exists);

    public static bool IsAvailable => FindModel() is not null;

    /// <summary>
    /// Transcribes a 16 kHz mono WAV. Slow — spend a second or two per recorded minute on a modern
    /// PC — so run it off the UI thread and report progress (0–100) as it goes.
    /// </summary>
    public async Task<Transcript> TranscribeAsync(string wavPath, IProgress<int>? progress, CancellationToken cancellation)
    {
        // This throw sits outside the try below, so a missing model surfaces as a plain
        // FileNotFoundException and is never rewrapped with the engine-file report.
        var modelPath = FindModel() ?? throw new FileNotFoundException("The speech model isn't part of this copy of the program.");

        try
        {
            return await TranscribeCoreAsync(modelPath, wavPath, progress, cancellation);
        }
        // A WAV that is gone is no engine problem, so its own error passes unchanged.
        catch (Exception ex) when (IsEngineProblem(ex) && File.Exists(wavPath))
        {
            // The WAV was captured fine, so don't leave the staff with a bare
            // DllNotFoundException — say which engine file is the problem.
            throw new InvalidOperationException(ex.Message + "\n\n" + DescribeEngineFiles(), ex);
        }
    }

    /// <summary>A native-library problem, as opposed to a bad WAV or a cancel.</summary>
    private static bool IsEngineProblem(Exception ex) =>
        ex is FileNotFoundException or DllNotFoundException or
              BadImageFormatException or PlatformNotSupportedException ||
        ex.Message.Contains("native", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the whisper engine files are in place — whisper.dll, in this
    /// runtime and in the noavx set used when the CPU lacks AVX2.</summary>
    public static string DescribeEngineFiles()
    {
        var primary = Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64", "whisper.dll");
        var backup = Path.Combine(AppContext.BaseDirectory, "runtimes", "noavx", "win-x64", "whisper.dll");
        // Only checks that the files exist, not that they load; with only the primary copy present
        // the text reads "found at …; backup set MISSING at …".
        return $"Speech engine files: {(File.Exists(primary) ? "found" : "MISSING")} at {primary}; backup set {(File.Exists(backup) ? "found" : "MISSING")} at {backup}.";
    }

    private static async Task<Transcript> TranscribeCoreAsync(
        string modelPath, string wavPath, IProgress<int>? progress, CancellationToken cancellation)
    {

        // Passing the token to Task.Run means a cancel that arrives before the work starts skips
        // model loading entirely.
        return await Task.Run(async () =>
        {
            // Model comes from a ggml file on disk; factory + processor are
            // disposable.
            using var factory = Whisper.net.WhisperFactory.FromPath(modelPath);

            // Leave a few cores free for the UI and whatever else is open —
            // but always use at least one.
            var threads = Math.Max(1, Environment.ProcessorCount - 2);
            // Worked thread counts: 8 cores give 6 threads; 2 cores give 0, which Math.Max raises
            // to 1. Whisper's percent values are forwarded to progress unchanged.
            await using var processor = factory.CreateBuilder()
                .WithLanguage("en")
                .WithThreads(threads)
                .WithProgressHandler(percent => progress?.Report(percent))
                .Build();

            // FileShare.Read lets other readers open the WAV while it is being decoded.
            await using var audio = new FileStream(wavPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            var raw = new List<TranscriptSegment>();
            // The token also reaches ProcessAsync, so a cancel stops the enumeration mid-file
            // rather than after all segments. The speaker is left null for every segment.
            await foreach (var segment in processor.ProcessAsync(audio, cancellation))
                raw.Add(new TranscriptSegment(
                    segment.Start.TotalSeconds,
                    segment.End.TotalSeconds,
                    segment.Text,
                    null));

            // CreatedAt is local time, and the segments are cleaned before they are stored.
            return new Transcript
            {
                Segments = TranscriptFormatter.Clean(raw),
                Model = ModelFileName,
                CreatedAt = DateTime.Now
            };
        }, cancellation);
    }
}
