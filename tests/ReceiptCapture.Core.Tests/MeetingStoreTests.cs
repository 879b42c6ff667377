using System.Text;
using ReceiptCapture.Core.Meetings;

namespace ReceiptCapture.Core.Tests;

public class MeetingStoreTests
{
    [Fact]
    public void A_meeting_saved_sealed_loads_back_and_its_audio_is_sealed_and_exported()
    {
        using var temp = new TempFolder();
        var store = new JsonMeetingStore(temp.File("meetings"), FixedKey.Vault());
        var meeting = Meeting.StartNew(new DateTime(2026, 12, 1, 9, 30, 0), includedComputerAudio: false);
        meeting.Status = MeetingStatus.Completed;
        meeting.Notes = "budget";
        store.Save(meeting);
        WriteWav(store.AudioPathFor(meeting), seconds: 2);

        Assert.True(store.SealAudio(meeting));
        var loaded = Assert.Single(store.LoadAll());
        store.ExportAudio(loaded, temp.File("out.wav"));

        Assert.Equal("budget", loaded.Notes);
        Assert.DoesNotContain("budget", Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(store.FolderFor(meeting), "meeting.json"))));
        Assert.False(File.Exists(store.AudioPathFor(meeting)));
        Assert.Equal(TimeSpan.FromSeconds(2), WavInfo.GetDuration(temp.File("out.wav")));
    }

    [Fact]
    public void A_recording_left_unfinished_is_recovered_with_its_length_from_the_wav()
    {
        using var temp = new TempFolder();
        var store = new JsonMeetingStore(temp.File("meetings"));
        var meeting = Meeting.StartNew(DateTime.Now, includedComputerAudio: true);
        store.Save(meeting);
        // A recorder that died before finishing leaves a zero data size in the header.
        WriteWav(store.AudioPathFor(meeting), seconds: 3, declareSize: false);

        var loaded = Assert.Single(store.LoadAll());

        Assert.Equal(MeetingStatus.Recovered, loaded.Status);
        Assert.Equal(3, loaded.DurationSeconds, 3);
        File.WriteAllText(store.AudioPathFor(meeting), "not a wav");
        Assert.Null(WavInfo.GetDuration(store.AudioPathFor(meeting)));
    }

    private static void WriteWav(string path, int seconds, bool declareSize = true)
    {
        const int rate = 8000;
        var data = rate * 2 * seconds;
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8); writer.Write(36 + data); writer.Write("WAVE"u8);
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
        writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(declareSize ? data : 0);
        writer.Write(new byte[data]);
    }
}
