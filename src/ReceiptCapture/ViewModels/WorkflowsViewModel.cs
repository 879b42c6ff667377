/*
 * Mirrors the engine's stored workflows as editor wrappers and keeps both lists in step on create,
 * copy and delete, always changing the store's list before the observable collection. Every change
 * then goes through OnEdited, which saves the store, calls Sync on the engine and refreshes every
 * editor. Engine events are passed to the application dispatcher before they touch Activity or
 * Status. The host assigns ShowMessage, Confirm and PickFolder; while one is null, its messages
 * are dropped and its delete or pick does nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ReceiptCapture.Core;
using ReceiptCapture.Services;
using ReceiptCapture.Workflows;

namespace ReceiptCapture.ViewModels
{
    /// <summary>
    /// The Workflows view: the list of per-folder automations, the one being edited, and a live
    /// activity feed. Activity entries arrive from the engine as each file finishes.
    /// </summary>
    public sealed class WorkflowsViewModel : ObservableObject
    {
        /// <summary>
        /// OnFileDone drops the oldest entries beyond this count, so the newest 300 file results
        /// remain.
        /// </summary>
        private const int MaxActivity = 300;

        private readonly WorkflowEngine _engine;
        private WorkflowEditor? _selected;
        private string _status = "Make a workflow, choose the folder to watch and where results go, then switch it on.";

        public WorkflowsViewModel(WorkflowEngine engine)
        {
            _engine = engine;

            foreach (var workflow in engine.Store.Workflows)
                Workflows.Add(Wrap(workflow));
            // Null when the store holds no workflows.
            Selected = Workflows.FirstOrDefault();

            NewCommand = new RelayCommand(New);
            // Commands on the selection are disabled while nothing is selected, which is what the
            // Selected! in the folder lambdas below relies on.
            DuplicateCommand = new RelayCommand(Duplicate, () => Selected is not null);
            DeleteCommand = new RelayCommand(Delete, () => Selected is not null);
            ChooseWatchCommand = new RelayCommand(() => ChooseFolder("Choose the folder to watch", f => Selected!.WatchFolder = f), () => Selected is not null);
            ChooseOutputCommand = new RelayCommand(() => ChooseFolder("Choose where the results should go", f => Selected!.OutputFolder = f), () => Selected is not null);
            RunNowCommand = new RelayCommand(RunNow, () => Selected is not null);
            ClearActivityCommand = new RelayCommand(() => Activity.Clear(), () => Activity.Count > 0);

            engine.FileDone += OnFileDone;
            engine.Notice += OnNotice;
            engine.QueueChanged += OnQueueChanged;
        }

        /// <summary>A way to show a dialog message.</summary>
        public Action<string>? ShowMessage { get; set; }

        /// <summary>Confirmation before destructive actions (delete).</summary>
        public Func<string, bool>? Confirm { get; set; }

        /// <summary>Folder picker: returns the chosen folder or null.</summary>
        public Func<string, string?>? PickFolder { get; set; }

        public ObservableCollection<WorkflowEditor> Workflows { get; } = new();
        public ObservableCollection<ActivityItem> Activity { get; } = new();

        public bool IsEmpty => Workflows.Count == 0;

        public WorkflowEditor? Selected
        {
            get => _selected;
            set { if (SetProperty(ref _selected, value)) OnPropertyChanged(nameof(HasSelected)); }
        }

        public bool HasSelected => Selected is not null;

        public string Status
        {
            get => _status;
            private set => SetProperty(ref _status, value);
        }

        public ICommand NewCommand { get; }
        public ICommand DuplicateCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand ChooseWatchCommand { get; }
        public ICommand ChooseOutputCommand { get; }
        public ICommand RunNowCommand { get; }
        public ICommand ClearActivityCommand { get; }

        /// <summary>
        /// The message lambda reads ShowMessage when it runs, so a handler assigned after
        /// construction still receives editor messages.
        /// </summary>
        private WorkflowEditor Wrap(Workflow w) => new(w, OnEdited, Validate, text => ShowMessage?.Invoke(text));

        private string? Validate(Workflow w) => w.ProblemWithFolders();

        private void OnEdited()
        {
            // Only IO and access errors are reported; any other exception propagates to the
            // caller.
            try { _engine.Store.Save(); }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                ShowMessage?.Invoke("Couldn't save your workflows: " + ex.Message);
            }

            // Re-read the watched folders (renames/toggles take effect immediately).
            _engine.Sync(sweepNew: true);
            // Runs after Sync so each editor's refreshed state reflects the newly synced engine.
            foreach (var editor in Workflows)
                editor.RefreshState();
        }

        private void New()
        {
            var workflow = new Workflow { Name = UniqueName("New workflow") };
            _engine.Store.Workflows.Add(workflow);
            var editor = Wrap(workflow);
            Workflows.Add(editor);
            Selected = editor;
            OnPropertyChanged(nameof(IsEmpty));
            // Saves the new workflow and syncs the engine so it is picked up at once.
            OnEdited();
            Status = "Workflow added. Choose its folders on the right.";
        }

        private void Duplicate()
        {
            if (Selected is null) return;
            // For a source named "Inbox" this tries "Inbox copy", then "Inbox copy 2", and so on.
            var copy = Selected.Model.Copy(UniqueName(Selected.Name + " copy"));
            _engine.Store.Workflows.Add(copy);
            var editor = Wrap(copy);
            Workflows.Add(editor);
            Selected = editor;
            OnPropertyChanged(nameof(IsEmpty));
            OnEdited();
            Status = "Copied. The copy is switched off until you turn it on.";
        }

        private void Delete()
        {
            if (Selected is null) return;
            var ask = Confirm?.Invoke($"Delete the workflow \"{Selected.Name}\"?\n\nFiles it already produced are not touched.");
            // ask is null when Confirm is unassigned, so deletion goes ahead only on an explicit
            // true.
            if (ask != true) return;

            // The index is taken before removal so the item that slides into that slot is selected
            // next. For example, deleting index 2 of 3 leaves 2 items and Min(2, 1) selects index
            // 1, the new last item.
            var index = Workflows.IndexOf(Selected);
            var removed = Selected.Model;
            _engine.Store.Workflows.Remove(removed);
            _engine.Store.ForgetHandled(removed.Id);
            Workflows.Remove(Selected);
            Selected = Workflows.Count == 0 ? null : Workflows[Math.Min(index, Workflows.Count - 1)];
            OnPropertyChanged(nameof(IsEmpty));
            OnEdited();
        }

        private string UniqueName(string wanted)
        {
            var name = wanted;
            var n = 2;
            // The comparison ignores case, and each suffix is added to the original text rather
            // than stacked. With "New workflow" and "New workflow 2" taken, this returns "New
            // workflow 3".
            while (Workflows.Any(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)))
                name = $"{wanted} {n++}";
            return name;
        }

        private void ChooseFolder(string title, Action<string> apply)
        {
            var folder = PickFolder?.Invoke(title);
            // A cancelled or blank pick leaves the folder unchanged.
            if (!string.IsNullOrWhiteSpace(folder)) apply(folder);
        }

        private void RunNow()
        {
            if (Selected is null) return;
            // The same folder check the editors use, done first so a bad setup shows a message
            // instead of starting a sweep.
            var problem = Selected.Model.ProblemWithFolders();
            if (problem is not null)
            {
                ShowMessage?.Invoke(problem);
                return;
            }
            _engine.SweepFolder(Selected.Model.Id);
            Status = "Looking at the folder now. Files already checked (same content) are skipped.";
        }

        private void OnFileDone(WorkflowOutcome o) => OnUi(() =>
        {
            // Newest first, so trimming from the end drops the oldest entry.
            Activity.Insert(0, new ActivityItem(DateTime.Now, o.Workflow, o.File, o.Result, o.NeedsReview));
            while (Activity.Count > MaxActivity)
                Activity.RemoveAt(Activity.Count - 1);
            Status = $"{o.File}: {o.Result}";
        });

        private void OnNotice(string workflow, string text) => OnUi(() =>
        {
            // Notices have no file name and are never marked for review.
            Activity.Insert(0, new ActivityItem(DateTime.Now, workflow, "", text, false));
            while (Activity.Count > MaxActivity)
                Activity.RemoveAt(Activity.Count - 1);
            Status = $"{workflow}: {text}";
        });

        private void OnQueueChanged() => OnUi(() =>
        {
            var n = _engine.QueueLength;
            // When the queue empties, a waiting count gives way, since a file already checked ends
            // with no result to replace it; a file result or notice that came after it stays.
            if (n > 0) Status = $"{n} file(s) waiting to be checked…";
            else if (Status.EndsWith(" waiting to be checked…", StringComparison.Ordinal))
                Status = "No files are waiting to be checked.";
        });

        private static void OnUi(Action action)
        {
            // Without a WPF Application the update is dropped.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return;
            // Runs inline on the UI thread, otherwise queued asynchronously without waiting.
            if (dispatcher.CheckAccess()) action();
            else dispatcher.BeginInvoke(action);
        }
    }
}
