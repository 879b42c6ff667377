/*
 * Watches the folders of enabled workflows and runs each new, supported file through the redaction
 * runner on one background worker. Watcher events, folder sweeps and overflow rescans all go
 * through Enqueue, which filters files and drops repeats using a workflow-and-path key in
 * _pending. The channel carries items to WorkAsync. It waits for each file to stop growing, runs
 * it, records the hash when asked, and raises FileDone or Notice. Store.Load must happen before
 * Sync, because watchers and lookups all read Store.Workflows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ReceiptCapture.Core.Compliance;
using ReceiptCapture.Core.Redaction;
using ReceiptCapture.Services;

namespace ReceiptCapture.Workflows;

/// <summary>
/// Watches the folders behind Automatic workflows and processes new files in the background.
///
/// A folder is watched on one thread and processed on another - slow redaction work doesn't
/// hold up the folder events that are still arriving. There is one queue for the whole app.
/// A file that lands in a watched folder twice (a rewrite, a rename in and back out) is only
/// queued once until it has been dealt with.
/// </summary>
public sealed class WorkflowEngine : IDisposable
{
    /// <summary>
    /// One shared engine for the app, built over a WindowsRedactionService; the constructor is
    /// private, so this is the only instance.
    /// </summary>
    public static WorkflowEngine Instance { get; } = new(new WindowsRedactionService());

    public WorkflowStore Store { get; } = new();

    private readonly WorkflowRunner _runner;

    /// <summary>
    /// Display is the watched folder's own name joined to the file's path relative to that folder,
    /// for showing to the person.
    /// </summary>
    private sealed record WorkItem(string WorkflowId, string Path, string Display);

    /// <summary>
    /// The channel is unbounded and never completed, so TryWrite in Enqueue always succeeds and the
    /// worker waits until cancellation.
    /// </summary>
    private readonly Channel<WorkItem> _queue = Channel.CreateUnbounded<WorkItem>();
    /// <summary>
    /// Keys are "workflowId|path", compared ignoring case. The byte value is unused; only the key's
    /// presence matters.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _pending = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by workflow id and guarded by locking the dictionary itself, because Sync, Dispose and
    /// IsWatching can run on different threads.
    /// </summary>
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new();
    private readonly CancellationTokenSource _stop = new();
    private Task? _worker;

    // Partials and system clutter, in need of no workflow.
    private static readonly string[] IgnoredPrefixes = { "~$", ".~" };
    /// <summary>
    /// Suffixes are matched ignoring case, while prefixes are matched ordinally.
    /// </summary>
    private static readonly string[] IgnoredSuffixes =
        { ".tmp", ".part", ".crdownload", ".download", ".partial" };

    private WorkflowEngine(IRedactionService service) => _runner = new WorkflowRunner(service);

    /// <summary>Fires for every automatically processed file (success or otherwise).</summary>
    public event Action<WorkflowOutcome>? FileDone;

    /// <summary>Something for the person, not the log - a skipped file, a folder that has gone away.</summary>
    public event Action<string, string>? Notice;      // workflow name, message

    /// <summary>
    /// Counts keys still in _pending. A file leaves this count once it has settled, so a file being
    /// redacted is not included.
    /// </summary>
    public int QueueLength => _pending.Count;
    public event Action? QueueChanged;

    /// <summary>Start the background worker.</summary>
    public void Start()
    {
        // Loads workflows first, because the worker, Sync and every event handler look them up in
        // Store.Workflows.
        Store.Load();
        _worker = Task.Run(WorkAsync);
        Sync(sweepNew: true);
    }

    public void Dispose()
    {
        // Cancelling ends WorkAsync at its next awaited read or delay. Watchers are disposed under
        // the same lock Sync uses, so the two cannot interleave.
        _stop.Cancel();
        lock (_watchers)
        {
            foreach (var w in _watchers.Values) w.Dispose();
            _watchers.Clear();
        }
    }

    /// <summary>
    /// Bring the watchers in line with the workflows: one per valid watched folder, none for
    /// the rest.
    /// </summary>
    public void Sync(bool sweepNew = false)
    {
        lock (_watchers)
        {
            // Only enabled workflows whose folders pass ProblemWithFolders get a watcher; any
            // other workflow loses its existing one below.
            var wanted = Store.Workflows
                .Where(w => w.WatchEnabled && w.ProblemWithFolders() is null)
                .ToDictionary(w => w.Id);

            // ToList copies the keys first, because removing from a Dictionary while enumerating
            // it would throw.
            foreach (var gone in _watchers.Keys.Where(id => !wanted.ContainsKey(id)).ToList())
            {
                _watchers[gone].Dispose();
                _watchers.Remove(gone);
            }

            foreach (var wf in wanted.Values)
            {
                // A watcher is kept only if both its path and its subfolder setting still match
                // the workflow; otherwise it is replaced.
                if (_watchers.TryGetValue(wf.Id, out var existing)
                    && string.Equals(existing.Path, wf.WatchFolder, StringComparison.OrdinalIgnoreCase)
                    && existing.IncludeSubdirectories == wf.IncludeSubfolders)
                    continue;                          // unchanged - leave it (and its buffer) running

                // existing is null for a workflow that had no watcher yet.
                existing?.Dispose();
                _watchers.Remove(wf.Id);

                try
                {
                    var watcher = new FileSystemWatcher(wf.WatchFolder)
                    {
                        IncludeSubdirectories = wf.IncludeSubfolders,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                        // The default 8 KB buffer holds only a few dozen events, so a folder that
                        // dumps in many files while the worker is busy can overflow it. 64 KB gives
                        // far more room - and the Error handler below is the backstop.
                        InternalBufferSize = 65536
                    };

                    // The handlers capture this local id and look the workflow up again on each
                    // event, so they always see its current settings.
                    var id = wf.Id;
                    watcher.Created += (_, e) => OnFileEvent(id, e.FullPath);
                    watcher.Changed += (_, e) => OnFileEvent(id, e.FullPath);
                    watcher.Renamed += (_, e) => OnFileEvent(id, e.FullPath);
                    // An event lost to an overflow of the buffer above just never arrives. A folder
                    // scan is the only thing that will notice - so if the watcher tells us it has
                    // lost track, the scan does not wait for a new file to come along, or for the
                    // person to turn the workflow off and on again.
                    watcher.Error += (_, _) =>
                    {
                        Notice?.Invoke(wf.Name,
                            "Lost track of some changes, so the whole folder is being looked at again.");
                        SweepFolder(id);
                    };
                    // Events are enabled only after every handler is attached, so none is missed
                    // in between.
                    watcher.EnableRaisingEvents = true;

                    // A watcher is stored only after it started without throwing. A failed folder
                    // stays unwatched until the next Sync.
                    _watchers[wf.Id] = watcher;

                    // First time a workflow is switched on over a folder that already has things in
                    // it - the common case - nothing must be lost.
                    if (sweepNew) SweepFolder(wf.Id);
                }
                catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
                {
                    // The folder vanished or was taken over between validation and here.
                    Notice?.Invoke(wf.Name, "Could not watch the folder: " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Reports whether Sync currently holds a live watcher for the workflow, not whether the
    /// workflow is enabled.
    /// </summary>
    public bool IsWatching(string workflowId) { lock (_watchers) return _watchers.ContainsKey(workflowId); }

    /// <summary>Queue everything already sitting in a workflow's folders.</summary>
    public void SweepFolder(string workflowId)
    {
        // Returns quietly when the workflow is gone or its folders now have a problem; this can
        // happen when the Error handler fires late.
        var wf = Store.Workflows.FirstOrDefault(w => w.Id == workflowId);
        if (wf is null || wf.ProblemWithFolders() is not null) return;

        // Walking a large tree of watched files is not something the UI thread should pay for
        // when a person has switched a workflow on.
        _ = Task.Run(() =>
        {
            try
            {
                // Cap the enumeration. Thousands of files is already far more backlog than anyone
                // intends to process; anything beyond is left for the folder's FileSystemWatcher,
                // which keeps picking up new arrivals regardless of this initial sweep's cap.
                // Each found file goes through Enqueue, so the same filters and the _pending check
                // apply as for watcher events.
                foreach (var f in FolderScan.Enumerate(
                             wf.WatchFolder, wf.IncludeSubfolders, FolderScan.DefaultMaxFiles).Files)
                    Enqueue(wf, f.FullPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors become a notice; the sweep task ends after reporting.
                Notice?.Invoke(wf.Name, "Could not read the folder: " + ex.Message);
            }
        });
    }

    private void OnFileEvent(string workflowId, string path)
    {
        // Runs on the watcher's callback thread. WatchEnabled is checked again because the
        // workflow may have been switched off before Sync removed its watcher.
        var wf = Store.Workflows.FirstOrDefault(w => w.Id == workflowId);
        if (wf is null || !wf.WatchEnabled) return;
        Enqueue(wf, path);
    }

    private void Enqueue(Workflow wf, string path)
    {
        // Filtering happens before the key is taken, so ignored files never occupy _pending.
        if (!ShouldConsider(wf, path)) return;

        // For example, workflow "w1" and file C:\In\a.pdf give the key "w1|C:\In\a.pdf". Created
        // and Changed events for that file then share one entry.
        var key = wf.Id + "|" + path;
        if (!_pending.TryAdd(key, 0)) return;          // already queued - the flood ends here

        // For a watched folder ending in Inbox and a file at sub\r.jpg under it, Display becomes
        // Inbox\sub\r.jpg.
        var root = Path.GetFileName(Workflow.Normalize(wf.WatchFolder));
        var rel = Path.GetRelativePath(Workflow.Normalize(wf.WatchFolder), path);

        _queue.Writer.TryWrite(new WorkItem(wf.Id, path, Path.Combine(root, rel)));
        QueueChanged?.Invoke();
    }

    // ---- what the watcher lets through ----

    private static bool ShouldConsider(Workflow wf, string path)
    {
        // Cheap name checks come first; Directory.Exists drops events raised for folders
        // themselves.
        var name = Path.GetFileName(path);
        if (IgnoredPrefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal))) return false;
        if (IgnoredSuffixes.Any(s => name.EndsWith(s, StringComparison.OrdinalIgnoreCase))) return false;
        // The separator appended below stops a sibling such as Out2 from matching an output folder
        // named Out.
        if (Directory.Exists(path)) return false;

        // The output folder must never feed back into the watched folder.
        if (!string.IsNullOrWhiteSpace(wf.OutputFolder)
            && Path.GetFullPath(path).StartsWith(Workflow.Normalize(wf.OutputFolder) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)) return false;

        // Not a recognised input - a zip, a text file, an exe. Non-input files are skipped
        // silently; the workflow has no opinion about them.
        return InputFile.Classify(path) != InputKind.Unsupported;
    }

    // ---- the work ----

    private async Task WorkAsync()
    {
        // A single consumer handles items one at a time, in the order they were queued.
        var token = _stop.Token;
        try
        {
            await foreach (var item in _queue.Reader.ReadAllAsync(token))
            {
                // This rebuilds the same key Enqueue used, so finally can release it.
                var key = item.WorkflowId + "|" + item.Path;
                var keyReleased = false;
                try
                {
                    var wf = Store.Workflows.FirstOrDefault(w => w.Id == item.WorkflowId);
                    // If the workflow was deleted after queueing, the item is dropped; finally
                    // still clears its key.
                    if (wf is null) continue;

                    // A new file can be announced while it is still arriving - Created fires at
                    // the first byte. Working on that would fail, or worse, succeed on a file
                    // that is only ever going to be half a receipt.
                    if (!await WaitUntilSettledAsync(item.Path, token)) continue;

                    // Settled: a genuine change to the folder gets through from here on - anything
                    // that happens while it is being processed joins the queue again.
                    _pending.TryRemove(key, out _);
                    keyReleased = true;
                    // Removing the key before the run lets a new change to the same file queue a
                    // fresh item.
                    QueueChanged?.Invoke();

                    var outcome = await _runner.RunAsync(wf, item.Path, item.Display, Store, token);
                    // A null outcome ends the item with no FileDone and no record in the store.
                    if (outcome is null) continue;

                    // The original's hash is stored only when the outcome asks for it to be
                    // remembered.
                    if (outcome.Remember) Store.MarkHandled(wf.Id, outcome.Sha256);

                    FileDone?.Invoke(outcome);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    // A bad file must not stop the worker.
                    try { File.AppendAllText(AppPaths.LogFile, $"[{DateTime.Now:u}] Workflow error on {item.Path}: {ex}{Environment.NewLine}"); }
                    catch (IOException) { }
                    // Only the first line of the message is shown; the full exception goes to the
                    // log file.
                    Notice?.Invoke("Workflows", Path.GetFileName(item.Path) + ": " + ex.Message.Split('\n')[0]);
                }
                finally
                {
                    // Runs on every path: skip, error, cancellation or success. After a settled
                    // file the key was released already and may now belong to a newer item for the
                    // same file, which keeps it.
                    if (!keyReleased) _pending.TryRemove(key, out _);
                    QueueChanged?.Invoke();
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// True once the file is no longer growing and can be opened for read.
    /// False if it never gets there (or stops existing) - which is the answer it should get.
    /// </summary>
    private static async Task<bool> WaitUntilSettledAsync(string path, CancellationToken token)
    {
        // Sixty checks two seconds apart give up to about two minutes before giving up.
        const int maxAttempts = 60;      // x 2s = up to 2 minutes for a slow download

        // Starting at -1 means the first reading can never count as steady.
        long last = -1;
        int steady = 0;

        for (int i = 0; i < maxAttempts; i++)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                if (!File.Exists(path)) return false;          // moved on in the meantime

                // FileShare.Read makes the open fail with IOException while another process holds
                // write access, which resets steady.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // For example, sizes 500, 800, 800 give steady values 0, 0, 1, so it returns
                    // true on the third check, about four seconds in. A zero-length file never
                    // passes, because last must be above zero.
                    steady = fs.Length == last ? steady + 1 : 0;
                    last = fs.Length;

                    // Two equal readings two seconds apart, and no longer writable while we look.
                    if (steady >= 1 && last > 0) return true;
                }
            }
            catch (IOException) { steady = 0; }
            catch (UnauthorizedAccessException) { steady = 0; }

            // The token makes the delay throw on shutdown; WorkAsync catches that and returns.
            await Task.Delay(2000, token);
        }

        // This is reached after all attempts without two equal, non-zero readings; the caller then
        // skips the file.
        return false;
    }
}
