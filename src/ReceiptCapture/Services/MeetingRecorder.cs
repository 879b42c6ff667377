/*
 * Records one meeting to a WAV file by chaining each capture device through a buffer, a channel
 * fold, a resampler and a peak meter into one mixer. A background pump thread then drains that
 * mixer at wall-clock pace, converts the floats to 16-bit PCM and writes them. It also feeds
 * half-second peak pairs to the speaker tracker. Start must finish before the pump runs, because
 * the pump reads _mixer, _writer and the meters only once, when it begins. Stop halts the devices,
 * waits briefly, signals the pump, joins it, and only then lets Cleanup drop the shared
 * references.
 */
using System;
using System.Diagnostics;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using ReceiptCapture.Core.Meetings;

namespace ReceiptCapture.Services;

/// <summary>
/// Records a meeting to a 16 kHz mono WAV — the format the transcriber wants, and small enough to
/// keep for later re-transcription (~115 MB/hr).
///
/// Two sources are mixed: the microphone (you) and WASAPI loopback, which captures *all* audio the
/// computer plays — so system sounds and notifications end up in the recording too. They are NOT
/// separated into two speaker channels — that would need voice-profile recognition on top of
/// Whisper, which is a bigger job than it's worth for this. The transcript therefore comes back as
/// one undifferentiated stream with timestamps.
///
/// Threading: two WasapiCapture devices fill buffers from their own threads; a mixer thread reads
/// them in sync, mixes to mono float, converts to 16-bit PCM and writes the file. A dead source is
/// fine — if loopback is unavailable (some AV/security software blocks it) we fall back to mic-only
/// and say so, rather than failing the whole meeting.
/// </summary>
public sealed class MeetingRecorder : IDisposable
{
    /// <summary>
    /// Drives the mixer format, the file format, the resampling target, the pump's chunk size and
    /// Elapsed; at 2 bytes per sample the file grows by 32000 bytes per recorded second.
    /// </summary>
    public const int SampleRate = 16000;

    private WasapiCapture? _mic;
    private WasapiCapture? _computer;          // null until Start; may be excluded by the caller
    private PeakMeter? _micMeter;
    private PeakMeter? _computerMeter;
    /// <summary>
    /// The pump checks this on every pull; while it is set, audio is still drained from the mixer
    /// but discarded, so the capture buffers never back up.
    /// </summary>
    private volatile bool _paused;
    private SpeakerActivity _activity = new();
    private MixingSampleProvider? _mixer;
    private WaveFileWriter? _writer;
    private Thread? _pump;
    /// <summary>
    /// Ends the pump loop after its current pass, and once set it also silences the
    /// RecordingStopped failure report.
    /// </summary>
    private volatile bool _stopRequested;
    /// <summary>
    /// Counts only samples actually written, so paused time is excluded; it is updated with
    /// Interlocked because the UI reads Elapsed from another thread.
    /// </summary>
    private long _samplesWritten;

    public bool IsRecording => _pump != null;
    public bool IsPaused => _paused;
    /// <summary>True once loopback is actually running. Callers should warn the user when false.</summary>
    public bool ComputerAudioActive { get; private set; }
    /// <summary>
    /// For example, 480000 written samples / 16000 = 30 seconds.
    /// </summary>
    public TimeSpan Elapsed => TimeSpan.FromSeconds(Interlocked.Read(ref _samplesWritten) / (double)SampleRate);
    /// <summary>Peak level (0..1) seen on the microphone since the last call — drives the UI meter.</summary>
    public float TakeMicLevel() => _micMeter?.TakePeak() ?? 0f;
    /// <summary>Peak level (0..1) seen from the computer-audio capture since the last call.</summary>
    public float TakeComputerLevel() => _computerMeter?.TakePeak() ?? 0f;
    public SpeakerActivity Activity => _activity;

    /// <summary>Fires on the background capture thread when something goes wrong mid-recording.</summary>
    public event Action<string>? Failed;

    /// <summary>
    /// An empty or null microphoneId selects the default capture device; every failure path runs
    /// Cleanup and surfaces as InvalidOperationException.
    /// </summary>
    public void Start(string wavPath, string? microphoneId, bool includeComputerAudio)
    {
        if (IsRecording) throw new InvalidOperationException("A recording is already running.");

        // Every mixer input must match this mono 16 kHz float format, which is why Attach converts
        // each source before adding it.
        var mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1))
        {
            // Pump reads in its own cadence; let the mixer emit silence rather than block when a
            // source hiccups, so one dead device can't stall the other's audio.
            ReadFully = true
        };

        try
        {
            MMDevice device;
            try
            {
                // A bad device id and a machine with no capture device both end up as the same
                // friendly message.
                device = string.IsNullOrEmpty(microphoneId)
                    ? WasapiCapture.GetDefaultCaptureDevice()
                    : new MMDeviceEnumerator().GetDevice(microphoneId);
            }
            catch (Exception)
            {
                throw new InvalidOperationException(
                    "No microphone was found. Plug one in (or turn it on in Windows sound settings) and try again.");
            }

            _mic = new WasapiCapture(device);
            // The handlers are attached before StartRecording, so the first captured buffer
            // already has somewhere to go.
            _micMeter = Attach(_mic, mixer, "microphone");

            ComputerAudioActive = false;
            if (includeComputerAudio)
            {
                try
                {
                    _computer = new WasapiLoopbackCapture();
                    _computerMeter = Attach(_computer, mixer, "computer sound");
                    ComputerAudioActive = true;
                }
                catch (Exception)
                {
                    // Loopback unavailable on this machine — carry on with the microphone alone and
                    // let the caller tell the user, rather than refusing the whole recording.
                    _computer?.Dispose();
                    // Clearing the meter makes TakeComputerLevel return 0 for a recording without
                    // computer sound.
                    _computer = null;
                    _computerMeter = null;
                }
            }

            _mixer = mixer;
            // The file is 16-bit integer PCM, while the mixer produces floats; PumpLoop does the
            // conversion.
            _writer = new WaveFileWriter(wavPath, new WaveFormat(SampleRate, 16, 1));
            _stopRequested = false;
            _paused = false;
            _activity = new SpeakerActivity();
            // The count is reset here rather than in Cleanup, so after Stop, Elapsed still reports
            // the last recording's length.
            Interlocked.Exchange(ref _samplesWritten, 0);

            // Devices start only once the writer and buffers exist, and the pump starts last so
            // the fields it copies are already set.
            _mic.StartRecording();
            try { _computer?.StartRecording(); }
            catch (Exception)
            {
                // Loopback that was built but refuses to start (security software can block it)
                // falls back to the microphone alone, as above. Its input to the mixer is left
                // in place and reads as silence.
                _computer?.Dispose();
                _computer = null;
                _computerMeter = null;
                ComputerAudioActive = false;
            }

            _pump = new Thread(PumpLoop) { IsBackground = true, Name = "MeetingRecorder" };
            _pump.Start();
        }
        catch (InvalidOperationException)
        {
            Cleanup();
            throw;
        }
        catch (Exception ex)
        {
            Cleanup();
            throw new InvalidOperationException(
                $"The recording couldn't start: {ex.Message}\n\nIf this keeps happening, check that Windows allows apps to use the microphone (Settings > Privacy & security > Microphone).",
                ex);
        }
    }

    /// <summary>
    /// Only the flag changes; the pump keeps pulling from the mixer and simply stops writing.
    /// </summary>
    public void Pause() => _paused = true;
    public void Resume() => _paused = false;

    /// <returns>How long was recorded.</returns>
    public TimeSpan Stop()
    {
        // Called without an active recording, this returns the previous recording's length, or
        // zero if none has run.
        if (_pump == null) return Elapsed;

        // Stop the capture sources but let the pump drain what's already buffered before it closes
        // the file — otherwise the last couple of seconds get truncated.
        StopCapture(_mic);
        StopCapture(_computer);
        // The pump wakes every 50 ms, so this gives it a few more passes over what is already
        // buffered before the stop flag ends its loop.
        Thread.Sleep(150);
        _stopRequested = true;
        // The pump's finally block disposes the writer, which completes the WAV file.
        _pump.Join(TimeSpan.FromSeconds(5));

        var elapsed = Elapsed;
        Cleanup();
        return elapsed;
    }

    public void Dispose()
    {
        if (IsRecording) Stop();
        else Cleanup();
    }

    // ----- internals -----------------------------------------------------------------------

    /// <summary>A just-for-metering tap: forwards samples unchanged but remembers the peak between
    /// reads. Thread-safe enough for a UI meter (the UI thread only reads, the audio thread writes).</summary>
    private sealed class PeakMeter : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private volatile float _peak;       // loudest since the UI last asked (for the live bars)
        private volatile float _windowPeak; // loudest since the speaker tracker last asked

        public PeakMeter(ISampleProvider source) => _source = source;

        public WaveFormat WaveFormat => _source.WaveFormat;

        /// <summary>Loudest sample in the current ~0.5 s speaker window; resets as it's taken.</summary>
        public float TakeWindowPeak()
        {
            // The value is read and then zeroed, so each speaker window starts from silence.
            var p = _windowPeak;
            _windowPeak = 0f;
            return p;
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int read = _source.Read(buffer, offset, count);
            float peak = 0f;
            for (int i = 0; i < read; i++)
            {
                float a = Math.Abs(buffer[offset + i]);
                if (a > peak) peak = a;
            }
            // Only larger values replace the stored peak, so it holds the maximum across every
            // read since the last take.
            if (peak > _peak) _peak = peak;
            if (peak > _windowPeak) _windowPeak = peak;
            return read;
        }

        public float TakePeak()
        {
            var p = _peak;
            _peak = 0f;
            return p;
        }
    }

    /// <summary>
    /// Builds the chain capture, buffer, float samples, mono, 16 kHz and meter, then adds it to the
    /// mixer and returns the meter for level and speaker readings.
    /// </summary>
    private PeakMeter Attach(WasapiCapture capture, MixingSampleProvider mixer, string label)
    {
        var buffer = new BufferedWaveProvider(capture.WaveFormat)
        {
            // Loopback and mic callbacks don't land on a shared clock, so let reads emit silence when
            // one side is briefly behind rather than block the whole mix on it.
            ReadFully = true,
            DiscardOnBufferOverflow = true,
            BufferDuration = TimeSpan.FromSeconds(10)
        };
        // DataAvailable fires on the device's own thread; the buffer is the hand-off point to the
        // pump thread.
        capture.DataAvailable += (_, e) => buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
        capture.RecordingStopped += (_, e) =>
        {
            if (e.Exception != null && !_stopRequested)
                Failed?.Invoke($"The {label} stopped working ({e.Exception.Message}). The recording was saved up to that point.");
        };

        // Converts the device's raw bytes into float samples in the device's own rate and channel
        // count.
        ISampleProvider sp = buffer.ToSampleProvider();

        // Get to mono first (the mixer wants the channel count we advertise), then resample once.
        int channels = sp.WaveFormat.Channels;
        // Stereo is folded into a single channel.
        if (channels == 2) sp = sp.ToMono();
        else if (channels > 2)
        {
            // Rare multichannel device — keep only the first channel.
            var mux = new MultiplexingSampleProvider(new[] { sp }, 1);
            mux.ConnectInputToOutput(0, 0);
            sp = mux;
        }

        // For example, a 48 kHz device is resampled at 3:1 down to 16 kHz.
        if (sp.WaveFormat.SampleRate != SampleRate)
            sp = new WdlResamplingSampleProvider(sp, SampleRate);

        var meter = new PeakMeter(sp);
        mixer.AddMixerInput(meter);
        return meter;
    }

    /// <summary>
    /// The fields are copied into locals once, so Cleanup nulling them later doesn't affect a pass
    /// in progress.
    /// </summary>
    private void PumpLoop()
    {
        var mixer = _mixer!;
        var writer = _writer!;

        // The buffers hold 16000 floats and 32000 bytes, enough for one second of mono audio.
        const int chunk = SampleRate;                // 1 s of mono samples per pull
        var floats = new float[chunk];
        var bytes = new byte[chunk * 2];

        var clock = Stopwatch.StartNew();
        // This also counts paused samples, so it keeps matching the clock even while nothing is
        // written.
        long consumed = 0; // samples pulled from the mixer (≈ wall-clock * rate)
        var lastFlush = clock.Elapsed;
        var micMeter = _micMeter;
        var compMeter = _computerMeter;
        var spkTracker = _activity;
        // 8000 samples make up one speaker window.
        const int windowSamples = SampleRate / 2;     // 0.5 s per speaker window
        long windowProgress = 0;

        try
        {
            do
            {
                Thread.Sleep(50);
                // Pull however much audio the clock says has elapsed since the last pull, so the
                // file's timeline matches real time even if a source's clock drifts a little.
                long target = (long)(clock.Elapsed.TotalSeconds * SampleRate);
                // For example, at 2.5 s the target is 40000; with 39200 already consumed, this
                // pass pulls 800.
                long toPull = target - consumed;

                while (toPull > 0)
                {
                    // The pull is capped at the buffer length, so after a long stall the backlog
                    // is read in one-second pieces within the same pass.
                    int want = (int)Math.Min(toPull, floats.Length);
                    int got = mixer.Read(floats, 0, want);
                    if (got <= 0) break;

                    consumed += got;
                    toPull -= got;

                    if (!_paused)
                    {
                        for (int i = 0; i < got; i++)
                        {
                            // Clamps and then scales; for example, 0.5 becomes 16383 and 1.3 is
                            // held at 32767.
                            short s = (short)(Math.Clamp(floats[i], -1f, 1f) * short.MaxValue);
                            // WAV PCM is little-endian, so the low byte is written first.
                            bytes[i * 2] = (byte)(s & 0xFF);
                            bytes[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
                        }
                        writer.Write(bytes, 0, got * 2);
                        Interlocked.Add(ref _samplesWritten, got);

                        // Speaker tracking follows the mic even if the off-mic source drops out;
                        // a dropped source just reads as silence, which tips the ratio to "you".
                        windowProgress += got;
                        // A single pull can complete several windows; the leftover samples carry
                        // into the next pass. At about 800 samples per pass, one window closes
                        // roughly every ten passes.
                        while (windowProgress >= windowSamples)
                        {
                            windowProgress -= windowSamples;
                            spkTracker.Add(
                                micMeter?.TakeWindowPeak() ?? 0f,
                                compMeter?.TakeWindowPeak() ?? 0f);
                        }
                    }
                }

                if (clock.Elapsed - lastFlush > TimeSpan.FromSeconds(2))
                {
                    // Each flush is spaced more than 2 s of clock time from the last, timed by the
                    // same stopwatch.
                    writer.Flush();   // keep the WAV readable mid-recording
                    lastFlush = clock.Elapsed;
                }
            } while (!_stopRequested);
        }
        catch (Exception ex)
        {
            // This runs on the pump thread and ends the loop; IsRecording stays true until Stop or
            // Dispose runs Cleanup.
            Failed?.Invoke($"The recording hit a problem and was stopped: {ex.Message}");
        }
        finally
        {
            // The finally block runs on every exit path, so the writer is closed whether the loop
            // ended normally or by an exception.
            try { writer.Dispose(); } catch { /* already disposing */ }
        }
    }

    private static void StopCapture(WasapiCapture? capture)
    {
        try { capture?.StopRecording(); } catch { /* device may already be gone */ }
    }

    private void Cleanup()
    {
        // Cleanup doesn't dispose the writer once a pump owns it; it only drops references and
        // disposes the capture devices. A Start that failed before the pump began leaves the
        // writer to be closed here, or the WAV file would stay open and locked.
        if (_pump == null)
        {
            try { _writer?.Dispose(); } catch { }
        }
        _pump = null;
        _mixer = null;
        _writer = null;
        _micMeter = null;
        _computerMeter = null;
        ComputerAudioActive = false;
        try { _mic?.Dispose(); } catch { }
        try { _computer?.Dispose(); } catch { }
        _mic = null;
        _computer = null;
    }
}
