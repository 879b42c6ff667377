/*
 * Hosts the meetings page: it binds the controls to a MeetingsViewModel backed by a JSON meeting
 * store in the meetings folder and the app vault, and handles what needs WPF, namely the
 * clipboard, save-file dialogs and the transcript selection. Exports either take text from the
 * view model or let it write the Word or audio file, with only file-system, permission or vault
 * errors shown in a message. Speaker commands turn the list selection into sorted document indexes
 * and pass them, with the typed name, to the view model. IsRecording and StopForExit let the main
 * window stop a recording before the app closes.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ReceiptCapture.Core.Meetings;
using ReceiptCapture.Core.Security;
using ReceiptCapture.ViewModels;

namespace ReceiptCapture
{
    /// <summary>
    /// Meetings: record from the microphone, watch the live transcript, and keep what was
    /// said. The code-behind only wires controls to the view model and does the file
    /// dialogs; the rest lives in <see cref="MeetingsViewModel"/>.
    /// </summary>
    public partial class MeetingsView : UserControl
    {
        private readonly MeetingsViewModel _vm;

        public MeetingsView()
        {
            InitializeComponent();

            // The view model gets its prompts as delegates, so it can inform and ask the user
            // without touching WPF types.
            _vm = new MeetingsViewModel(new JsonMeetingStore(AppPaths.MeetingsDir, AppVault.Instance))
            {
                ShowMessage = text => Dialogs.Info(this, text),
                Confirm = text => Dialogs.Confirm(this, text),
            };
            DataContext = _vm;

            // Microphones are listed again each time the page becomes visible, so a device
            // connected while another page was shown shows up here.
            IsVisibleChanged += (_, e) =>
            {
                if (e.NewValue is true)
                    _vm.RefreshMicrophones();
            };
        }

        // ---------- Export ----------

        private void CopyTranscript_Click(object sender, RoutedEventArgs e)
        {
            // A null export means there is nothing to copy, and the command does nothing.
            var export = _vm.GetTranscriptExport();
            if (export is null)
                return;
            try
            {
                Clipboard.SetText(export.Value.Text);
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // Something else had the clipboard open.
                Dialogs.Info(
                    this,
                    "Couldn't copy to the clipboard just now. Please try again."
                );
            }
        }

        private void SaveTranscript_Click(object sender, RoutedEventArgs e)
        {
            var export = _vm.GetTranscriptExport();
            if (export is null)
                return;
            // Example: a title "Sync: A/B" becomes "Sync- A-B", giving the suggested name "Sync-
            // A-B - transcript.txt".
            string safeTitle = new string(
                export.Value.Title.Select(c =>
                        Path.GetInvalidFileNameChars().Contains(c) ? '-' : c
                    )
                    .ToArray()
            );
            var save = new SaveFileDialog
            {
                Title = "Save transcript",
                Filter = "Text file (*.txt)|*.txt",
                FileName = $"{safeTitle} - transcript.txt",
            };
            // Only a true result continues, since cancel gives false or null; passing the owning
            // window makes the dialog modal to it.
            if (save.ShowDialog(Window.GetWindow(this)) != true)
                return;
            try
            {
                // UTF8Encoding(true) writes a byte-order mark, so editors read the file as UTF-8.
                File.WriteAllText(save.FileName, export.Value.Text, new UTF8Encoding(true));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only I/O and permission errors are shown; any other exception propagates.
                Dialogs.Info(this, "Couldn't save the file: " + ex.Message);
            }
        }

        private void SaveWord_Click(object sender, RoutedEventArgs e)
        {
            // Only a meeting with a transcript can be saved as a Word file.
            if (_vm.Selected is not { HasTranscript: true } meeting)
                return;
            // Notes are offered only when the meeting has some, and the question comes before the
            // file dialog.
            bool includeNotes =
                _vm.SelectedHasNotes
                && Dialogs.Confirm(this, "Include your notes for this meeting in the Word file?");
            var save = new SaveFileDialog
            {
                Title = "Save transcript as a Word file",
                Filter = "Word document (*.docx)|*.docx",
                FileName = SafeFileName(meeting.Title) + " - transcript.docx",
            };
            if (save.ShowDialog(Window.GetWindow(this)) != true)
                return;
            try
            {
                _vm.SaveWordFile(save.FileName, includeNotes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Dialogs.Info(this, "Couldn't save the file: " + ex.Message);
            }
        }

        private void SaveAudio_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.Selected is not { } meeting)
                return;
            var save = new SaveFileDialog
            {
                Title = "Save a copy of the recording",
                Filter = "Audio file (*.wav)|*.wav",
                FileName = SafeFileName(meeting.Title) + ".wav",
            };
            if (save.ShowDialog(Window.GetWindow(this)) != true)
                return;
            try
            {
                // ExportAudio can also fail with a VaultException, which is reported the same way.
                _vm.ExportAudio(save.FileName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VaultException)
            {
                Dialogs.Info(this, "Couldn't save the recording: " + ex.Message);
            }
        }

        // ---------- Speakers ----------

        /// <summary>The transcript lines currently selected, as document indexes.</summary>
        private List<int> SelectedLineIndexes()
        {
            // Uses each line's own Index rather than its list position, and sorts ascending
            // because the selection's order need not match the document's.
            return
            [
                .. TranscriptList.SelectedItems.OfType<TranscriptLine>()
                    .Select(l => l.Index)
                    .OrderBy(i => i),
            ];
        }

        private void ApplySpeaker_Click(object sender, RoutedEventArgs e)
        {
            var indexes = SelectedLineIndexes();
            if (indexes.Count == 0)
            {
                Dialogs.Info(this, "Select one or more lines in the transcript first.");
                return;
            }
            // A null from Normalize means the input holds no usable name; this check only gates,
            // and AssignSpeaker receives the raw SpeakerInput.
            if (SpeakerLabels.Normalize(_vm.SpeakerInput) is null)
            {
                Dialogs.Info(this, "Type a name, or pick one from the list, then press Apply.");
                return;
            }
            int selectPosition = _vm.AssignSpeaker(indexes, _vm.SpeakerInput);
            // Reselection happens only for a single line, and only when AssignSpeaker returns a
            // non-negative list position.
            if (indexes.Count == 1 && selectPosition >= 0)
            {
                // Keep the just-fixed line in view and selected, so tagging your way
                // through an unknown-speaker meeting is a rhythm rather than a hunt.
                TranscriptList.SelectedIndex = selectPosition;
                TranscriptList.ScrollIntoView(TranscriptList.SelectedItem);
            }
        }

        private void ClearSpeaker_Click(object sender, RoutedEventArgs e)
        {
            var indexes = SelectedLineIndexes();
            if (indexes.Count == 0)
            {
                Dialogs.Info(this, "Select the lines whose speaker you want to clear first.");
                return;
            }
            // A null speaker clears the tag on every selected line; the returned position is not
            // used here.
            _vm.AssignSpeaker(indexes, null);
        }

        private void RenameSpeaker_Click(object sender, RoutedEventArgs e)
        {
            // Takes the first selected line that has a speaker, so if several speakers are
            // selected, only that line's name is renamed.
            var line = TranscriptList.SelectedItems
                .OfType<TranscriptLine>()
                .FirstOrDefault(l => l.HasSpeaker);
            if (line?.Speaker is not { } current)
            {
                Dialogs.Info(this, "Select a line that has the speaker you want to rename.");
                return;
            }
            // The current name is offered as the default text; AskText gives null when the user
            // cancels, which leaves the transcript unchanged.
            string? name = Dialogs.AskText(
                this,
                $"Rename \"{current}\" everywhere in this transcript. "
                    + "If you pick a name that's already used, the two are combined.",
                current
            );
            if (name is not null)
                _vm.RenameSpeaker(current, name);
        }

        private void SuggestSpeakers_Click(object sender, RoutedEventArgs e) =>
            _vm.SuggestSpeakers();

        /// <summary>Replaces characters a file name can't contain with '-'.</summary>
        private static string SafeFileName(string title) =>
            new(title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray());

        // ---------- Exit ----------

        /// <summary>True while a meeting is being recorded (app-exit prompt).</summary>
        public bool IsRecording => _vm.IsRecording;

        /// <summary>
        /// Called from MainWindow's close and update prompts once the user agrees to stop the
        /// recording.
        /// </summary>
        public void StopForExit() => _vm.StopForExit();
    }
}
