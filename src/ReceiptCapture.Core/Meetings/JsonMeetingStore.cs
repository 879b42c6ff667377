/*
 * Stores each meeting as a folder under the root directory, named by the meeting's Id, holding its
 * details, transcript, speaker-activity track and audio. Every text file is read and written
 * through Vault.ReadText and Vault.WriteText with the optional vault. LoadAll is the entry point:
 * it walks the folders, skips or counts the ones it can't read, turns meetings left in the
 * Recording status into Recovered ones, and rewrites details that were read back unprotected while
 * a vault is present. Audio exists either as the plain file or as the same path plus ".aegis", and
 * SealAudio moves it from the first form to the second. OpenAudioForUse with ReleaseAudio, or
 * ExportAudio, hand out a plain copy whichever form is on disk.
 */
using System.Text.Json;
using ReceiptCapture.Core.Security;

namespace ReceiptCapture.Core.Meetings;

/// <summary>Keeps meetings on disk, one folder per meeting.
/// Each folder has a <c>meeting.json</c> with the details and an <c>audio.wav</c> with the recording.
/// The folder name is the meeting's id.</summary>
public sealed class JsonMeetingStore
{
    private const string MetaFileName = "meeting.json";
    private const string ActivityFileName = "activity.json";

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _root;
    /// <summary>
    /// Null means no vault: SealAudio does nothing, a sealed recording can't be opened or exported,
    /// and nothing read unprotected gets rewritten.
    /// </summary>
    private readonly Vault? _vault;

    public JsonMeetingStore(string rootDirectory, Vault? vault = null)
    {
        _root = rootDirectory;
        _vault = vault;
    }

    /// <summary>How many stored meetings couldn't be read by this device's key the last time something
    /// was loaded. Meetings are per-device and never cross-read, so these just sit unreadable on this
    /// device — but previously they disappeared from view entirely, which read as the app forgetting
    /// them. The UI can surface the count truthfully.</summary>
    public int UnreadableCount { get; private set; }

    /// <summary>
    /// The folder always comes from Id, and LoadAll resets Id from the folder name, so the two stay
    /// in step after a load.
    /// </summary>
    public string FolderFor(Meeting meeting) => Path.Combine(_root, meeting.Id);
    public string AudioPathFor(Meeting meeting) => Path.Combine(FolderFor(meeting), meeting.AudioFileName);

    /// <summary>Where a protected recording lives — the plain file plus the <c>.aegis</c> suffix.</summary>
    public string SealedAudioPathFor(Meeting meeting) => AudioPathFor(meeting) + ".aegis";

    private string TranscriptPathFor(Meeting meeting) => Path.Combine(FolderFor(meeting), "transcript.json");
    private string ActivityPathFor(Meeting meeting) => Path.Combine(FolderFor(meeting), ActivityFileName);

    /// <summary>Saves the transcript under the meeting, slotting it into the same folder as the audio.</summary>
    public void SaveTranscript(Meeting meeting, Transcript transcript)
    {
        Directory.CreateDirectory(FolderFor(meeting));
        Vault.WriteText(_vault, TranscriptPathFor(meeting), JsonSerializer.Serialize(transcript, Options));
    }

    public Transcript? LoadTranscript(Meeting meeting)
    {
        var path = TranscriptPathFor(meeting);
        if (!File.Exists(path)) return null;
        try
        {
            var text = Vault.ReadText(_vault, path, out var wasProtected);
            var transcript = JsonSerializer.Deserialize<Transcript>(text, Options);
            // When a vault is present but the file came back unprotected, saving it straight back
            // writes it through the vault, so older transcripts move over the first time they are
            // loaded.
            if (transcript != null && _vault != null && !wasProtected) SaveTranscript(meeting, transcript);
            return transcript;
        }
        catch (JsonException) { return null; }
        catch (VaultException) { return null; }
    }

    /// <summary>Saves the speaker-activity track next to the transcript, so a re-transcribe can reuse it.</summary>
    public void SaveActivity(Meeting meeting, SpeakerActivity activity)
    {
        Directory.CreateDirectory(FolderFor(meeting));
        Vault.WriteText(_vault, ActivityPathFor(meeting), JsonSerializer.Serialize(activity, Options));
    }

    public bool HasActivity(Meeting meeting) => File.Exists(ActivityPathFor(meeting));

    public SpeakerActivity? LoadActivity(Meeting meeting)
    {
        var path = ActivityPathFor(meeting);
        if (!File.Exists(path)) return null;
        try
        {
            // Unlike transcripts and meeting details, the activity track isn't rewritten when
            // found unprotected; the flag is discarded.
            var text = Vault.ReadText(_vault, path, out _);
            return JsonSerializer.Deserialize<SpeakerActivity>(text, Options);
        }
        catch (JsonException) { return null; }
        catch (VaultException) { return null; }
    }

    /// <summary>
    /// True for either form, so callers don't need to know whether the recording is sealed.
    /// </summary>
    public bool AudioExists(Meeting meeting) =>
        File.Exists(AudioPathFor(meeting)) || File.Exists(SealedAudioPathFor(meeting));

    /// <summary>Protects a finished recording in place: encrypts <c>audio.wav</c> to
    /// <c>audio.wav.aegis</c>, verifies it, then removes the plain file. Only called when the user has
    /// chosen to encrypt their data. Returns <c>true</c> if something was sealed — a meeting already
    /// sealed, or with no file on disk, is a harmless no-op.</summary>
    public bool SealAudio(Meeting meeting)
    {
        if (_vault == null) return false;
        var plain = AudioPathFor(meeting);
        if (!File.Exists(plain)) return false;
        var sealedPath = SealedAudioPathFor(meeting);
        // The sealed copy is written beside the plain file, which is kept until Verify passes.
        _vault.EncryptFile(plain, sealedPath);
        // Prove the sealed copy round-trips before deleting the only plain one: a bad write or a
        // vanished key must never turn into a lost recording.
        try { _vault.Verify(sealedPath); }
        catch (VaultException)
        {
            // Removing the failed sealed copy before rethrowing leaves only the plain file, as
            // before the call, so sealing can be tried again.
            File.Delete(sealedPath);
            throw;
        }
        // Deletion comes last; if it fails after a good verify, both files remain, and
        // OpenAudioForUse still prefers the plain one.
        File.Delete(plain);
        return true;
    }

    /// <summary>The audio as a plain file, for playback or transcription while encryption is on. When the
    /// file is already plain this is just its path (<paramref name="isTemporary"/> is <c>false</c>) — the
    /// unencrypted configuration must behave exactly as it always has. When sealed, the recording is
    /// decrypted into <paramref name="tempDirectory"/>; release that copy with <see cref="ReleaseAudio"/>.</summary>
    public string OpenAudioForUse(Meeting meeting, string tempDirectory, out bool isTemporary)
    {
        var plain = AudioPathFor(meeting);
        // The plain file wins whenever it exists, even with a sealed copy beside it.
        if (File.Exists(plain))
        {
            isTemporary = false;
            return plain;
        }

        var sealedPath = SealedAudioPathFor(meeting);
        // Without a vault, a sealed file is treated the same as a missing one.
        if (_vault == null || !File.Exists(sealedPath))
            throw new FileNotFoundException("The audio file for this meeting couldn't be found.");
        isTemporary = true;
        // The temp copy takes AudioFileName's extension, ".wav" for the default name.
        return _vault.DecryptToTempFile(sealedPath, tempDirectory, Path.GetExtension(meeting.AudioFileName));
    }

    /// <summary>Removes a temp copy made by <see cref="OpenAudioForUse"/>. A plain file is the user's own
    /// recording, so anything that isn't flagged temporary is left untouched.</summary>
    public static void ReleaseAudio(string path, bool isTemporary)
    {
        // Returns early so the user's own plain recording, handed out by OpenAudioForUse with
        // isTemporary false, is never deleted.
        if (!isTemporary) return;
        // Failures are swallowed, so releasing never throws.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { /* worst case a stray copy lingers until next launch */ }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Copies the recording out as a plain WAV, whatever it is stored as — what export needs while
    /// encryption is on, since the on-disk file is sealed and unplayable on its own.</summary>
    public void ExportAudio(Meeting meeting, string destination)
    {
        var plain = AudioPathFor(meeting);
        if (File.Exists(plain))
        {
            // Any file already at the destination is overwritten.
            File.Copy(plain, destination, overwrite: true);
            return;
        }

        var sealedPath = SealedAudioPathFor(meeting);
        if (_vault == null || !File.Exists(sealedPath))
            throw new FileNotFoundException("The audio file for this meeting couldn't be found.");
        // The sealed file stays as it is; only the destination receives decrypted audio.
        _vault.DecryptFile(sealedPath, destination);
    }

    /// <summary>Reads every saved meeting, newest first. Half-finished recordings are marked
    /// <see cref="MeetingStatus.Recovered"/> and have their length measured from the audio.</summary>
    public List<Meeting> LoadAll()
    {
        // Reset at the start of every load, so the count covers this pass only.
        UnreadableCount = 0;
        var meetings = new List<Meeting>();
        if (!Directory.Exists(_root)) return meetings;

        foreach (var folder in Directory.EnumerateDirectories(_root))
        {
            var metaPath = Path.Combine(folder, MetaFileName);
            // Folders without a details file are ignored and not counted.
            if (!File.Exists(metaPath)) continue;

            Meeting? meeting;
            bool wasProtected;
            try
            {
                var text = Vault.ReadText(_vault, metaPath, out wasProtected);
                meeting = JsonSerializer.Deserialize<Meeting>(text, Options);
            }
            catch (JsonException)
            {
                continue;   // deliberately not counted: that is a broken file, not another device's
            }
            catch (VaultException)
            {
                UnreadableCount++;
                continue;   // a foreign device's key, not us. Leave it untouched on disk.
            }

            // A file whose JSON is just null deserialises to null and is skipped without being
            // counted.
            if (meeting == null) continue;

            // The Id stored in the file is replaced by the folder name, so a copied or renamed
            // folder loads under that name and later saves go back to it.
            meeting.Id = Path.GetFileName(folder);
            // A meeting still marked Recording at load time never finished; Recover saves it, so
            // it doesn't need the rewrite in the other branch.
            if (meeting.Status == MeetingStatus.Recording) Recover(meeting);
            else if (_vault != null && !wasProtected) Save(meeting);
            meetings.Add(meeting);
        }

        // Newest StartedAt first; meetings with equal start times keep folder enumeration order,
        // because OrderByDescending is stable.
        return meetings.OrderByDescending(m => m.StartedAt).ToList();
    }

    public void Save(Meeting meeting)
    {
        var folder = FolderFor(meeting);
        Directory.CreateDirectory(folder);
        Vault.WriteText(_vault, Path.Combine(folder, MetaFileName), JsonSerializer.Serialize(meeting, Options));
    }

    public void Delete(Meeting meeting)
    {
        var folder = FolderFor(meeting);
        // Removes the audio, transcript and activity track along with the details; a missing
        // folder is a no-op.
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    private void Recover(Meeting meeting)
    {
        var audio = AudioPathFor(meeting);
        // Only the plain file is measured, so a sealed-only recording, or one WavInfo can't read,
        // keeps its saved DurationSeconds.
        if (File.Exists(audio) && WavInfo.GetDuration(audio) is { } length)
            meeting.DurationSeconds = length.TotalSeconds;

        // The status changes even when no audio was found, so the same meeting is never recovered
        // twice.
        meeting.Status = MeetingStatus.Recovered;
        Save(meeting);
    }
}
