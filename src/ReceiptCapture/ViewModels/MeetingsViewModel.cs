/*
 * Records meetings, shows their live levels and timer, and turns recordings into transcripts whose
 * lines can be given speaker names, with every file going through a JsonMeetingStore.
 * StartRecording saves a new meeting and starts the MeetingRecorder. A 100 ms DispatcherTimer then
 * updates the timer and meters and saves edits from time to time. StopRecording saves the final
 * duration and the sound-level activity, then either starts a transcript or seals the audio. The
 * _active and _transcribing fields mark which meeting is being written or read, and that decides
 * what may be sealed, deleted or transcribed. Changing Selected reloads the transcript into Lines
 * and SpeakerNames, and every speaker edit is saved back through the store.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using ReceiptCapture.Core;
using ReceiptCapture.Core.Meetings;
using ReceiptCapture.Core.Security;
using ReceiptCapture.Services;

namespace ReceiptCapture.ViewModels;

/// <summary>
/// The Meetings view: record, pause and stop, play back, rename and delete
/// recordings, and turn them into a transcript.
///
/// All recording happens on this computer. Nothing is uploaded; the transcript is made with
/// a speech-to-text model that runs locally.
/// </summary>
public sealed class MeetingsViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Every load, save, seal, delete and audio path for a meeting goes through this store.
    /// </summary>
    private readonly JsonMeetingStore _store;
    /// <summary>
    /// Owned by this view model and released in Dispose.
    /// </summary>
    private readonly MeetingRecorder _recorder = new MeetingRecorder();
    /// <summary>
    /// Ticks every 100 ms while recording. The autosave schedule in OnTick is counted in these
    /// ticks.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Meetings whose Title or Notes changed since their last successful save. OnMeetingChanged
    /// adds to it, and SaveNow and Delete remove from it. Because it is a set, many edits to one
    /// meeting still queue a single save.
    /// </summary>
    private readonly HashSet<Meeting> _dirty = new HashSet<Meeting>();
    /// <summary>
    /// Number of timer ticks since the current recording started. At 100 ms a tick, 20 ticks is
    /// about 2 seconds and 100 ticks is about 10 seconds.
    /// </summary>
    private int _ticks;

    private readonly TranscriptionService _transcriber = new TranscriptionService();
    /// <summary>
    /// Not null only while a transcript is being made. The cancel command and Dispose use it, and
    /// the finally block in TranscribeAsync disposes it.
    /// </summary>
    private CancellationTokenSource? _transcribeCts;
    /// <summary>
    /// The one meeting whose audio is being transcribed, or null. Only one transcript runs at a
    /// time, and this meeting can be neither deleted nor sealed until it is done.
    /// </summary>
    private Meeting? _transcribing;
    private bool _autoTranscribe = true;
    /// <summary>
    /// Set by StopForExit, so the stop made while the window closes never starts a transcript.
    /// </summary>
    private bool _closing;
    private int _transcriptionPercent;
    /// <summary>
    /// Transcript of the selected meeting as loaded from the store. Speaker edits change it in
    /// place and then save it back.
    /// </summary>
    private Transcript? _transcript;
    private string _speakerInput = "";
    private bool _canSuggestSpeakers;
    private string _speakerSummary = "";

    /// <summary>
    /// Shown once per app run, before the first recording. Recording people on a call without
    /// telling them is illegal in several of the places the people recorded may be, so the
    /// person who does the recording has to be reminded of that.
    /// </summary>
    private static bool _consentShownThisRun;

    /// <summary>
    /// Loads the saved meetings, picks the status message, seals their audio, lists the microphones
    /// and wires up the timer, the recorder failure handler and the commands.
    /// </summary>
    public MeetingsViewModel(JsonMeetingStore store)
    {
        _store = store;
        // Only I/O and access errors are caught here. Any other exception from LoadAll stops
        // construction.
        try
        {
            foreach (var meeting in _store.LoadAll())
                Add(meeting, atTop: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // These checks assign the backing field directly, one after the other, so the last one
            // that applies wins. Unreadable meetings take priority over a recovered recording,
            // which takes priority over a load error.
            _status = "Couldn't read the saved meetings: " + ex.Message;
        }

        if (Meetings.Any(m => m.IsRecovered))
        {
            _status = "A recording that was interrupted last time was recovered. Its audio is kept up to the moment it stopped.";
        }

        if (_store.UnreadableCount > 0)
        {
            _status = _store.UnreadableCount == 1
                ? "1 saved meeting couldn't be unlocked, so it isn't shown. It hasn't been deleted."
                : $"{_store.UnreadableCount} saved meetings couldn't be unlocked, so they aren't shown. They haven't been deleted.";
        }

        // Seal every existing recording. One that was cut short leaves its unfinished file
        // behind; sealing it makes it playable, so the seal has to happen before anyone asks
        // to play one.
        foreach (var meeting in Meetings)
            SealQuietly(meeting);

        // A snapshot taken at construction. RefreshMicrophones fills the list again later.
        Microphones = new ObservableCollection<AudioDevice>(AudioDevices.GetMicrophones());

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += (_, _) => OnTick();

        // The failure is handed to the UI dispatcher with InvokeAsync. If there is no Application,
        // nothing happens.
        _recorder.Failed += message => System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
        {
            // A failure that arrives after the recording was already stopped is ignored, so it
            // doesn't show a message for a finished recording.
            if (!IsRecording)
            {
                return;
            }
            StopRecording();
            Status = message;
            ShowMessage?.Invoke(message);
        });

        // These predicates are checked again whenever OnRecordingStateChanged or
        // OnTranscribingChanged calls InvalidateRequerySuggested.
        RecordCommand = new RelayCommand(StartRecording, () => !IsRecording);
        PauseCommand = new RelayCommand(TogglePause, () => IsRecording);
        StopCommand = new RelayCommand(StopRecording, () => IsRecording);
        PlayCommand = new RelayCommand(Play, () => Selected != null && !Selected!.IsRecording);
        OpenFolderCommand = new RelayCommand(OpenFolder, () => Selected != null);
        // A meeting that is being recorded or transcribed can't be deleted, because its audio file
        // is still in use.
        DeleteCommand = new RelayCommand(Delete, () => Selected != null
                                                      && Selected != _active
                                                      && Selected != _transcribing);

        // Needs a finished selected meeting, no transcript already running, and a build that can
        // transcribe.
        TranscribeCommand = new RelayCommand(MakeTranscript,
            () => Selected != null && !Selected!.IsRecording && !IsTranscribing && TranscriptionAvailable);
        CancelTranscriptionCommand = new RelayCommand(() => _transcribeCts?.Cancel(), () => IsTranscribing);
    }

    /// <summary>Whether this build can make transcripts at all.</summary>
    public bool TranscriptionAvailable { get; } = TranscriptionService.IsAvailable;

    public ObservableCollection<TranscriptLine> Lines { get; } = new();
    public ObservableCollection<string> SpeakerNames { get; } = new();

    // ---- Services -----------------------------------------------------------------------------

    /// <summary>Shows a short message to the person. Set by the window.</summary>
    public Action<string>? ShowMessage { get; set; }

    /// <summary>Asks a yes/no question. Returns true if the person agrees.</summary>
    public Func<string, bool>? Confirm { get; set; }

    public ObservableCollection<Meeting> Meetings { get; } = new();

    /// <summary>Input devices that can be chosen. Index 0 is always "Default".</summary>
    public ObservableCollection<AudioDevice> Microphones { get; }

    // ---- Selection ----------------------------------------------------------------------------

    private Meeting? _selected;
    /// <summary>
    /// Only a real change of selection reloads the transcript, so setting the same meeting again
    /// keeps the lines as they are.
    /// </summary>
    public Meeting? Selected
    {
        get => _selected;
        set
        {
            if (SetProperty(ref _selected, value))
            {
                OnPropertyChanged(nameof(HasSelection));
                OnPropertyChanged(nameof(NoSelection));
                // Clears and refills Lines, SpeakerNames and the speaker summary for the new
                // selection.
                LoadTranscript();
            }
        }
    }

    public bool HasSelection => Selected != null;
    public bool NoSelection => Selected == null;
    public bool HasMeetings => Meetings.Count > 0;
    public bool NoMeetings => Meetings.Count == 0;

    private AudioDevice _selectedMicrophone = AudioDevice.Default;
    public AudioDevice SelectedMicrophone
    {
        get => _selectedMicrophone;
        // Null falls back to AudioDevice.Default, so StartRecording and RefreshMicrophones can
        // always read Id.
        set => SetProperty(ref _selectedMicrophone, value ?? AudioDevice.Default);
    }

    private bool _includeComputerAudio = true;
    public bool IncludeComputerAudio
    {
        get => _includeComputerAudio;
        set => SetProperty(ref _includeComputerAudio, value);
    }

    // ---- Recording ----------------------------------------------------------------------------

    private Meeting? _active;
    /// <summary>
    /// Worked out from _active and has no setter. OnRecordingStateChanged has to raise its change
    /// notice, along with the one for IsIdle.
    /// </summary>
    public bool IsRecording => _active != null;
    public bool IsIdle => _active == null;

    private bool _isPaused;
    public bool IsPaused
    {
        get => _isPaused;
        private set
        {
            if (SetProperty(ref _isPaused, value))
                OnPropertyChanged(nameof(PauseText));
        }
    }

    public string PauseText => IsPaused ? "Resume" : "Pause";

    private string _timerText = "0:00";
    public string TimerText { get => _timerText; private set => SetProperty(ref _timerText, value); }

    private string _status = "";
    public string Status { get => _status; private set => SetProperty(ref _status, value); }

    private double _micLevel;
    public double MicLevel { get => _micLevel; private set => SetProperty(ref _micLevel, value); }

    private double _computerLevel;
    public double ComputerLevel { get => _computerLevel; private set => SetProperty(ref _computerLevel, value); }

    /// <summary>
    /// Read from the recorder each time it is asked for. The view is only told to read it again
    /// from OnRecordingStateChanged.
    /// </summary>
    public bool ComputerMeterVisible => _recorder.ComputerAudioActive;

    public ICommand RecordCommand { get; }
    public ICommand PauseCommand { get; }
    public ICommand StopCommand { get; }
    public ICommand PlayCommand { get; }
    public ICommand OpenFolderCommand { get; }
    public ICommand DeleteCommand { get; }

    /// <summary>
    /// Asks for the consent reminder and, if a transcript is running, a warning; then saves a new
    /// meeting, starts the recorder on it, and selects it.
    /// </summary>
    private void StartRecording()
    {
        if (IsRecording)
        {
            return;
        }

        // The flag is static, so it is shared by every instance in the process. If no Confirm
        // handler is set, the ?? true lets recording go ahead and the flag is still set.
        if (!_consentShownThisRun)
        {
            if (!(Confirm?.Invoke(
                    "Before you record:\n\n" +
                    "Tell everyone in the meeting that it is being recorded. Many places " +
                    "(including several US states) require everyone's permission to record " +
                    "a conversation.\n\n" +
                    "Start recording?") ?? true))
            {
                return;
            }
            _consentShownThisRun = true;
        }

        // With no Confirm handler, ?? true again means recording starts without asking.
        if (IsTranscribing)
        {
            // Recording while a transcript is being made can slow both down.
            if (!(Confirm?.Invoke(
                    "A transcript is still being made. Recording at the same time can " +
                    "slow the computer down.\n\nStart recording anyway?") ?? true))
            {
                return;
            }
        }

        // The meeting record is saved before the recorder starts. If either step throws, the catch
        // deletes the meeting again.
        var meeting = Meeting.StartNew(DateTime.Now, IncludeComputerAudio);
        try
        {
            _store.Save(meeting);
            // An empty device Id means the default microphone, which is passed to the recorder as
            // null.
            _recorder.Start(_store.AudioPathFor(meeting),
                            string.IsNullOrEmpty(SelectedMicrophone.Id) ? null : SelectedMicrophone.Id,
                            IncludeComputerAudio);
        }
        catch (Exception ex)
        {
            // Don't leave a meeting with no audio in the list.
            try { _store.Delete(meeting); } catch (Exception) { }

            Status = "Couldn't start recording.";
            ShowMessage?.Invoke(ex.Message);
            return;
        }

        // Only record that there is sound from the computer if there really is: if Windows
        // refused to give any, the recording is of the microphone alone, and the list alone
        // is where that should be said.
        meeting.IncludedComputerAudio = _recorder.ComputerAudioActive;
        // _active is set before the meeting is added and selected, so the command predicates and
        // the speaker state already see a recording.
        _active = meeting;
        Add(meeting, atTop: true);
        Selected = meeting;
        IsPaused = false;
        TimerText = "0:00";
        // The tick count starts again from zero, so the first title-and-notes save comes 20 ticks
        // after this start.
        _ticks = 0;
        _timer.Start();
        // Covers three cases: computer sound was asked for but none was captured; computer sound
        // is being captured; or only the microphone was asked for.
        Status = IncludeComputerAudio && !_recorder.ComputerAudioActive
            ? "Recording the microphone only. Windows didn't offer any computer sound to record."
            : _recorder.ComputerAudioActive
                ? "Recording the microphone and the sound from this computer."
                : "Recording the microphone.";
        OnRecordingStateChanged();
    }

    /// <summary>
    /// The timer keeps running while paused, and OnTick puts "Paused" in front of the timer text.
    /// </summary>
    private void TogglePause()
    {
        if (!IsRecording)
        {
            return;
        }

        if (IsPaused)
        {
            _recorder.Resume();
            IsPaused = false;
            Status = "Recording.";
        }
        else
        {
            _recorder.Pause();
            IsPaused = true;
            Status = "Paused. Nothing is being recorded until you press Resume.";
        }
    }

    /// <summary>
    /// Stops the recorder, saves the meeting as Ready with its final duration, saves the activity
    /// record, then either starts a transcript or seals the audio.
    /// </summary>
    private void StopRecording()
    {
        var meeting = _active;
        if (meeting == null)
        {
            return;
        }
        // Stopping the timer first means no tick updates the duration or autosaves after this
        // point.
        _timer.Stop();

        TimeSpan elapsed;
        try
        {
            elapsed = _recorder.Stop();
        }
        catch (Exception ex)
        {
            // If Stop throws, the recorder's Elapsed value stands in as the duration, and the
            // meeting is still finished and saved below.
            elapsed = _recorder.Elapsed;
            ShowMessage?.Invoke("The recording ended with a problem: " + ex.Message);
        }

        meeting.DurationSeconds = elapsed.TotalSeconds;
        meeting.Status = MeetingStatus.Completed;
        // Saves the final duration and the Ready status together. A save failure only shows up in
        // Status.
        SaveNow(meeting);

        // _active is cleared before sealing or transcribing, because SealQuietly does nothing for
        // the active meeting.
        _active = null;
        IsPaused = false;
        MicLevel = 0;
        ComputerLevel = 0;
        TimerText = MeetingFormat.Duration(elapsed);
        Status = $"Saved \"{meeting.Title}\" ({MeetingFormat.Duration(elapsed)}).";
        OnRecordingStateChanged();

        // Who was on which side of the call, and for how long. Saved now, before the
        // transcript is made, because a transcript that never finishes shouldn't cost the
        // record of who was talking.
        if (meeting.IncludedComputerAudio && _recorder.Activity.Count > 0)
        {
            try
            {
                _store.SaveActivity(meeting, _recorder.Activity);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ReceiptCapture.Core.Security.VaultException)
            {
                // The recording itself is saved; losing the suggestion record is not fatal.
            }
        }

        // A transcript starts only if auto-transcribe is on, transcription is available, the
        // window isn't closing, no other transcript is running, and the recording lasted at least
        // 3 seconds. For example, a 2.4-second recording is sealed instead. A recording that stops
        // while another transcript runs is also sealed, and gets no transcript.
        if (AutoTranscribe && TranscriptionAvailable && !_closing && _transcribing == null
            && elapsed.TotalSeconds >= 3)
        {
            // Three seconds is the shortest thing worth transcribing; a recording from
            // testing the microphone produces nothing but a warning on screen.
            TranscribeAsync(meeting);
        }
        else
        {
            // Not making a transcript, so nothing else will read the audio file again.
            SealQuietly(meeting);
        }

        // CanSuggestSpeakers depends on the activity record saved just above, so the selected
        // meeting's speaker state is worked out again.
        if (Selected == meeting)
        {
            UpdateSpeakerState();
        }
    }

    /// <summary>
    /// Seals a recording's audio once nothing is using it. A file that was cut short is
    /// recovered at the same time, which is what lets it be played or transcribed afterwards.
    /// </summary>
    private void SealQuietly(Meeting meeting)
    {
        if (meeting == _active || meeting == _transcribing)
        {
            return;   // Still being written, or being transcribed (which seals it afterwards).
        }

        try
        {
            // Other exceptions are not caught here and reach the caller.
            _store.SealAudio(meeting);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ReceiptCapture.Core.Security.VaultException)
        {
            // Stays readable as it was; it isn't lost.
        }
    }

    // ---- Transcription ------------------------------------------------------------------------

    private async Task TranscribeAsync(Meeting meeting)
    {
        // Only one transcript at a time. A second request while one runs is dropped without a
        // message.
        if (_transcribing != null || !TranscriptionAvailable)
        {
            return;
        }

        string audio;
        bool audioIsTemporary;
        try
        {
            // Gives a path to read, and through audioIsTemporary says how that path must be
            // released. The finally block passes both to ReleaseAudio.
            audio = _store.OpenAudioForUse(meeting, AppPaths.TempDir, out audioIsTemporary);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ReceiptCapture.Core.Security.VaultException)
        {
            ShowMessage?.Invoke("The recording for this meeting couldn't be opened: " + ex.Message);
            return;
        }

        // _transcribing is set only once the audio has opened, so a failed open leaves the state
        // and the commands unchanged.
        _transcribing = meeting;
        _transcribeCts = new CancellationTokenSource();
        var token = _transcribeCts.Token;
        TranscriptionPercent = 0;
        OnTranscribingChanged();
        Status = "Making a transcript. This happens on this PC and can take a while for a long meeting.";

        try
        {
            // The Progress is created on the UI thread, so the percent is set there. Clamping
            // keeps the value in range; for example, 105 becomes 100.
            var progress = new Progress<int>(percent => TranscriptionPercent = Math.Clamp(percent, 0, 100));
            var transcript = await _transcriber.TranscribeAsync(audio, progress, token);
            // A cancel that arrives just as the transcriber returns still throws away the result.
            token.ThrowIfCancellationRequested();

            // An empty result is not saved and HasTranscript is left as it was. The finally block
            // still releases and seals the audio.
            if (transcript.Segments.Count == 0)
            {
                Status = "No speech was found in this recording.";
                return;
            }

            // The transcript file is saved before HasTranscript is set, so if that save throws,
            // the meeting never claims a transcript it doesn't have.
            _store.SaveTranscript(meeting, transcript);
            meeting.HasTranscript = true;
            SaveNow(meeting);

            // Reloads the lines only if the person is still looking at this meeting.
            if (Selected == meeting)
            {
                LoadTranscript();
            }
            Status = "Transcript ready for \"" + meeting.Title + "\".";
        }
        catch (OperationCanceledException)
        {
            Status = "Transcription cancelled.";
        }
        catch (Exception ex)
        {
            Status = "Couldn't make the transcript.";
            ShowMessage?.Invoke("The transcript couldn't be made: " + ex.Message);
        }
        finally
        {
            // _transcribing is cleared before SealQuietly, because SealQuietly returns early for
            // the meeting being transcribed.
            _transcribeCts?.Dispose();
            _transcribeCts = null;
            _transcribing = null;

            JsonMeetingStore.ReleaseAudio(audio, audioIsTemporary);
            SealQuietly(meeting);
            OnTranscribingChanged();
        }
    }

    private void MakeTranscript()
    {
        var meeting = Selected;
        if (meeting == null)
        {
            return;
        }

        // The warning appears only when the loaded transcript has at least one named line. With no
        // Confirm handler, ?? true goes ahead.
        if (meeting.HasTranscript && _transcript != null
            && _transcript.Segments.Any(s => s.Speaker != null))
        {
            // Re-transcribing throws away the speaker names, so say so before doing it.
            if (!(Confirm?.Invoke(
                    "Making a new transcript replaces the current one, including the speaker names you added.\n\n" +
                    "Continue?") ?? true))
            {
                return;
            }
        }

        // Not awaited. Errors are handled inside TranscribeAsync, which reports them through
        // Status and ShowMessage.
        TranscribeAsync(meeting);
    }

    private void LoadTranscript()
    {
        // Everything is cleared first, so a meeting with no transcript, or one the store returns
        // as null, shows an empty list.
        _transcript = null;
        Lines.Clear();
        SpeakerNames.Clear();
        SpeakerInput = "";

        var meeting = Selected;
        if (meeting is { HasTranscript: true })
        {
            _transcript = _store.LoadTranscript(meeting);
            if (_transcript != null)
            {
                for (int i = 0; i < _transcript.Segments.Count; i++)
                {
                    var segment = _transcript.Segments[i];
                    // Each line keeps its segment index, so Lines[i] always matches Segments[i].
                    // AfterSpeakerChange and AssignSpeaker rely on this.
                    Lines.Add(new TranscriptLine(i,
                                                 TranscriptFormatter.TimeStamp(segment.StartSeconds),
                                                 segment.Text,
                                                 segment.Speaker));
                }
                SyncSpeakerNames();
            }
        }

        UpdateSpeakerState();
        // SelectedHasNotes depends on Selected, so its change notice is raised whenever the
        // selection loads.
        OnPropertyChanged(nameof(SelectedHasNotes));
    }

    // ---- Speakers -----------------------------------------------------------------------------

    /// <summary>
    /// Gives a name to one or more lines. Returns the line after the last one named, so
    /// the view can move the selection there and the next name can be typed straight away.
    /// </summary>
    public int AssignSpeaker(IReadOnlyList<int> lineIndexes, string name)
    {
        // Returns -1 without changing anything if there is no transcript, no selection or no
        // lines.
        if (_transcript == null || Selected == null || lineIndexes.Count == 0)
        {
            return -1;
        }

        SpeakerLabels.Assign(_transcript, lineIndexes, name);
        AfterSpeakerChange();

        // Uses the highest index, so the order of the list doesn't matter. For example, lines {5,
        // 3} out of 10 return 6, while {9} out of 10 gives 10, which is not below 10, so -1 is
        // returned.
        int nextLine = lineIndexes.Max() + 1;
        return nextLine < Lines.Count ? nextLine : -1;
    }

    public void RenameSpeaker(string from, string to)
    {
        if (_transcript == null || Selected == null)
        {
            return;
        }
        // Works on every line that has the old name. AfterSpeakerChange then saves the change and
        // redraws the lines.
        SpeakerLabels.Rename(_transcript, from, to);
        AfterSpeakerChange();
    }

    public void SuggestSpeakers()
    {
        if (_transcript == null || Selected == null)
        {
            return;
        }

        // The activity record saved by StopRecording. Meetings recorded without computer sound
        // have none.
        var activity = _store.LoadActivity(Selected);
        if (activity == null || activity.Count == 0)
        {
            ShowMessage?.Invoke(
                "There's no sound-level record for this meeting, so speakers can't be suggested.");
            return;
        }

        // The counts in the result go straight into the message below.
        var result = SpeakerActivityLabeler.Apply(_transcript, activity, false);
        AfterSpeakerChange();

        ShowMessage?.Invoke(result.Labeled == 0
            ? "No lines could be labelled this way. Lines you've already labelled are left alone, " +
              "and lines where both sides were talking or the sound was unclear are left blank. " +
              "You can still label them by hand."
            : $"{result.Labeled} line(s) were labelled \"{SpeakerActivityLabeler.YouLabel}\" or " +
              $"\"{SpeakerActivityLabeler.OthersLabel}\". {result.Unclear} line(s) couldn't be told " +
              $"apart and were left blank.\n\n" +
              $"These are suggestions based on whether the microphone or the computer's sound was " +
              $"active. Please check them, and rename them to the real names if you like.");
    }

    /// <summary>Saves the current speaker names back to the transcript file.</summary>
    private void AfterSpeakerChange()
    {
        // Called after every speaker edit to save the transcript and bring the lines, the name
        // list and the summary up to date.
        if (_transcript == null || Selected == null)
        {
            return;
        }

        try
        {
            _store.SaveTranscript(Selected, _transcript);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ReceiptCapture.Core.Security.VaultException)
        {
            // Even if the save fails, the lines below are still updated, so the screen matches the
            // changed transcript held in memory.
            Status = "Couldn't save the speaker names: " + ex.Message;
        }

        // Keep the lines and the list in step with what was just saved.
        for (int i = 0; i < Lines.Count && i < _transcript.Segments.Count; i++)
        {
            Lines[i].Speaker = _transcript.Segments[i].Speaker;
        }
        SyncSpeakerNames();
        UpdateSpeakerState();
    }

    /// <summary>Keeps the name list the same as the names actually used on the lines.</summary>
    private void SyncSpeakerNames()
    {
        var used = _transcript == null ? new List<string>() : SpeakerLabels.Names(_transcript);

        // Remove names no line uses. Walking backwards keeps the indexes valid while removing.
        for (int i = SpeakerNames.Count - 1; i >= 0; i--)
        {
            if (!used.Contains(SpeakerNames[i]))
            {
                SpeakerNames.RemoveAt(i);
            }
        }

        // New names are added at the end, so names already in the list keep their place in the
        // picker.
        foreach (var name in used)
        {
            if (!SpeakerNames.Contains(name))
            {
                SpeakerNames.Add(name);
            }
        }
    }

    /// <summary>
    /// Works out whether speakers can be suggested and the line count shown to the person.
    /// </summary>
    private void UpdateSpeakerState()
    {
        if (_transcript == null || Selected == null)
        {
            CanSuggestSpeakers = false;
            SpeakerSummary = "";
            return;
        }

        // Suggestions need both captured computer sound and a saved activity record for the
        // meeting.
        CanSuggestSpeakers = Selected.IncludedComputerAudio && _store.HasActivity(Selected);

        int total = _transcript.Segments.Count;
        // For example, 40 segments with 12 unlabelled gives "28 of 40 lines have a speaker". If
        // none are labelled, the instructions are shown instead.
        int labelled = total - SpeakerLabels.UnlabeledCount(_transcript);
        SpeakerSummary = labelled == 0
            ? $"{total} lines. Select lines, type or pick a name, then press Apply."
            : $"{labelled} of {total} lines have a speaker.";
    }

    /// <summary>Writes the current transcript as a Word document.</summary>
    public void SaveWordFile(string path, bool includeNotes)
    {
        if (Selected == null || _transcript == null)
        {
            return;
        }

        // Errors from the writer are not caught here and go to the caller.
        TranscriptDocx.Write(path, Selected, _transcript, includeNotes);
    }

    /// <summary>Writes the selected meeting's audio to the given destination.</summary>
    public void ExportAudio(string destination)
    {
        if (Selected == null)
        {
            return;
        }

        // Errors from the store are not caught here and go to the caller.
        _store.ExportAudio(Selected, destination);
    }

    /// <summary>Whether the selected meeting has notes.</summary>
    public bool SelectedHasNotes
        => Selected != null && !string.IsNullOrWhiteSpace(Selected.Notes);

    /// <summary>The plain text to put on the clipboard. Null if there is no transcript.</summary>
    public (string Title, string Text)? GetTranscriptExport()
    {
        var selected = Selected;
        if (selected == null || !selected.HasTranscript)
        {
            return null;
        }

        // Reads the transcript again from the store rather than using _transcript, so the text
        // comes from what is saved for the meeting.
        var transcript = _store.LoadTranscript(selected);
        return transcript == null ? null : (selected.Title, TranscriptFormatter.ToExportText(selected, transcript));
    }

    public ICommand TranscribeCommand { get; }
    public ICommand CancelTranscriptionCommand { get; }

    public bool TranscriptionUnavailable => !TranscriptionAvailable;

    public bool AutoTranscribe
    {
        get => _autoTranscribe;
        set => SetProperty(ref _autoTranscribe, value);
    }

    public bool IsTranscribing => _transcribing != null;

    public int TranscriptionPercent
    {
        get => _transcriptionPercent;
        private set
        {
            if (SetProperty(ref _transcriptionPercent, value))
                OnPropertyChanged(nameof(TranscriptionLabel));
        }
    }

    /// <summary>
    /// Raised again when the percent changes and from OnTranscribingChanged when a transcript
    /// starts or ends.
    /// </summary>
    public string TranscriptionLabel => _transcribing != null
        ? $"Making a transcript of \"{_transcribing.Title}\"…  {TranscriptionPercent}%"
        : "";

    public string SpeakerInput
    {
        get => _speakerInput;
        set => SetProperty(ref _speakerInput, value ?? "");
    }

    public bool CanSuggestSpeakers
    {
        get => _canSuggestSpeakers;
        private set => SetProperty(ref _canSuggestSpeakers, value);
    }

    public string SpeakerSummary { get => _speakerSummary; private set => SetProperty(ref _speakerSummary, value); }

    /// <summary>
    /// Stops any recording and saves pending changes, so the window closing doesn't leave a
    /// microphone held open.
    /// </summary>
    public void StopForExit()
    {
        // _closing is set before the stop, so StopRecording seals the audio instead of starting a
        // transcript. Then any titles and notes not yet saved are written.
        _closing = true;
        if (IsRecording)
        {
            StopRecording();
        }
        SaveDirty();
    }

    /// <summary>Re-reads the microphone list, keeping the person's choice if it still exists.</summary>
    public void RefreshMicrophones()
    {
        if (IsRecording)
        {
            // The selection in the list is bound to an input that's being used; don't disturb
            // it while recording.
            return;
        }

        // The previous choice is matched by Id in the new list. If it is gone, the selection goes
        // back to Default.
        var previous = SelectedMicrophone.Id;
        var devices = ReceiptCapture.Services.AudioDevices.GetMicrophones();

        Microphones.Clear();
        foreach (var device in devices)
            Microphones.Add(device);

        SelectedMicrophone = devices.FirstOrDefault(d => d.Id == previous) ?? AudioDevice.Default;
    }

    public void Dispose()
    {
        // Only asks a running transcript to cancel. Its own finally block disposes the token
        // source.
        _transcribeCts?.Cancel();
        _timer.Stop();
        _recorder.Dispose();
    }

    // ---- Playback and files -------------------------------------------------------------------

    private void Play()
    {
        if (Selected == null)
        {
            return;
        }

        try
        {
            var path = _store.OpenAudioForUse(Selected, AppPaths.TempDir, out bool isTemporary);
            // Shell execute opens the audio with the program Windows has set for that file type.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowMessage?.Invoke("Couldn't open the recording: " + ex.Message);
        }
    }

    private void OpenFolder()
    {
        if (Selected == null)
        {
            return;
        }

        // Uses the file at AudioPathFor if it exists, otherwise the sealed path. Explorer's
        // /select highlights the file; if there is no file, the folder is opened; if neither
        // exists, nothing happens.
        var audio = File.Exists(_store.AudioPathFor(Selected))
            ? _store.AudioPathFor(Selected)
            : _store.SealedAudioPathFor(Selected);
        var folder = _store.FolderFor(Selected);
        try
        {
            if (File.Exists(audio))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{audio}\"") { UseShellExecute = true });
            }
            else if (Directory.Exists(folder))
            {
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            ShowMessage?.Invoke("Couldn't open the folder: " + ex.Message);
        }
    }

    private void Delete()
    {
        var meeting = Selected;
        if (meeting == null || meeting == _active)
        {
            return;
        }

        // Unlike the recording prompts, no Confirm handler means ?? false, so nothing is deleted.
        if (!(Confirm?.Invoke($"Delete \"{meeting.Title}\"?\n\nThis permanently removes the recording and your notes for it.") ?? false))
        {
            return;
        }

        try
        {
            _store.Delete(meeting);
        }
        catch (Exception ex)
        {
            ShowMessage?.Invoke("Couldn't delete it: " + ex.Message);
            return;
        }

        // Removed from _dirty and unhooked, so a later SaveDirty can't save the deleted meeting
        // again.
        _dirty.Remove(meeting);
        meeting.PropertyChanged -= OnMeetingChanged;
        int index = Meetings.IndexOf(meeting);
        Meetings.Remove(meeting);
        // The selection moves to the meeting now in the same position, or the last one. For
        // example, deleting index 4 of 5 leaves 4 meetings, and Math.Min(4, 3) selects index 3.
        Selected = Meetings.Count == 0 ? null : Meetings[Math.Min(index, Meetings.Count - 1)];
        Status = "Meeting deleted.";
        NotifyListChanged();
    }

    // ---- Internals ----------------------------------------------------------------------------

    private void OnTranscribingChanged()
    {
        OnPropertyChanged(nameof(IsTranscribing));
        OnPropertyChanged(nameof(TranscriptionLabel));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Runs every 100 ms while recording: updates the duration and timer text, smooths the meters,
    /// and saves on a schedule.
    /// </summary>
    private void OnTick()
    {
        var meeting = _active;
        if (meeting == null)
        {
            return;
        }

        var elapsed = _recorder.Elapsed;
        // The duration changes in memory on every tick, but is only written every 100 ticks.
        meeting.DurationSeconds = elapsed.TotalSeconds;
        TimerText = IsPaused ? "Paused  " + MeetingFormat.Duration(elapsed) : MeetingFormat.Duration(elapsed);

        // Show something useful even between peaks.
        MicLevel = Math.Max(Math.Sqrt(_recorder.TakeMicLevel()), MicLevel * 0.85);
        ComputerLevel = Math.Max(Math.Sqrt(_recorder.TakeComputerLevel()), ComputerLevel * 0.85);

        _ticks++;
        // 20 ticks at 100 ms is 2 seconds.
        if (_ticks % 20 == 0)
        {
            // Every couple of seconds, so a crash doesn't lose the title and notes just typed.
            SaveDirty();
        }
        // 100 ticks is 10 seconds. On those ticks SaveDirty runs first, then this save.
        if (_ticks % 100 == 0)
        {
            // Keep the saved duration roughly current, so a crash mid-way through a record still
            // shows the right length. It's refined once more when recording stops.
            SaveNow(meeting);
        }
    }

    private void OnRecordingStateChanged()
    {
        // IsRecording, IsIdle and ComputerMeterVisible are all worked out from other state, so
        // their change notices have to be raised by hand.
        OnPropertyChanged(nameof(IsRecording));
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(ComputerMeterVisible));
        CommandManager.InvalidateRequerySuggested();
    }

    private void Add(Meeting meeting, bool atTop)
    {
        // Subscribing here lets edits to Title or Notes mark the meeting as needing a save. Delete
        // unsubscribes.
        meeting.PropertyChanged += OnMeetingChanged;
        if (atTop)
        {
            Meetings.Insert(0, meeting);
        }
        else
        {
            Meetings.Add(meeting);
        }
        NotifyListChanged();
    }

    private void NotifyListChanged()
    {
        OnPropertyChanged(nameof(HasMeetings));
        OnPropertyChanged(nameof(NoMeetings));
    }

    private void OnMeetingChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Title and Notes are tracked. Duration and status changes are saved directly by
        // OnTick and StopRecording. The meeting being recorded waits for the timer's save; any
        // other is saved at once, since no timer runs for it and nothing else would write it.
        if (sender is Meeting meeting && (e.PropertyName == nameof(Meeting.Title)
                                          || e.PropertyName == nameof(Meeting.Notes)))
        {
            _dirty.Add(meeting);
            if (meeting != _active)
                SaveNow(meeting);
        }
    }

    private void SaveDirty()
    {
        // A snapshot is taken because SaveNow removes entries from _dirty, and changing a HashSet
        // while looping over it would throw.
        foreach (var meeting in _dirty.ToList())
        {
            SaveNow(meeting);
        }
    }

    private void SaveNow(Meeting meeting)
    {
        try
        {
            _store.Save(meeting);
            // Removed only after a successful save, so a failed save is tried again at the next
            // SaveDirty.
            _dirty.Remove(meeting);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Couldn't save changes to disk: " + ex.Message;
        }
    }
}
