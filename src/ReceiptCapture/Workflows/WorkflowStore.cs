/*
 * Holds the saved workflows and, for each workflow id, the set of file hashes already handled.
 * Workflows are read from and written to an encrypted file through AppVault, using plaintext
 * temporary copies that are deleted afterwards. The handled-hash state is a separate plain JSON
 * file, rewritten in full on every change. Load must run before any query, since it also loads
 * that state. WasHandled, MarkHandled, ForgetHandled and Save all take _gate.
 */
using System.IO;
using System.Text.Json;

namespace ReceiptCapture.Workflows;

/// <summary>
/// The saved workflows, and one small record: for each workflow, which files it
/// has already checked, by the hash of each one when it did.
///
/// The second part is what makes an unattended run safe to repeat. Two files
/// that are the same bytes are treated as the same work whatever name they
/// happen to have, so copying one into the folder changes nothing.
/// A file is only looked at again once its hash changes.
/// </summary>
public sealed class WorkflowStore
{
    /// <summary>
    /// Indentation applies only to the workflows file; the state file is written with default
    /// options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly object _gate = new();

    // Hashes already handled, per workflow id.
    private Dictionary<string, HashSet<string>> _done = new();

    public List<Workflow> Workflows { get; private set; } = [];

    public void Load()
    {
        var file = AppPaths.WorkflowsFile;
        if (File.Exists(file))
        {
            // Decrypted through the vault to a temporary copy, which is deleted
            // again once it has been read.
            string? copy = null;
            try
            {
                copy = AppVault.OpenToTemp(file);
                Workflows = JsonSerializer.Deserialize<List<Workflow>>(File.ReadAllText(copy)) ?? [];
                // A watch stays on only if ProblemWithFolders reports nothing, so a workflow whose
                // folders are now unusable loads with watching switched off.
                foreach (var wf in Workflows)
                    wf.WatchEnabled = wf.WatchEnabled && wf.ProblemWithFolders() == null;
            }
            catch (Exception ex)
            {
                // Any failure, whether decrypting or parsing, renames the file aside with a
                // timestamp suffix, so the next Save cannot overwrite it. If the rename fails, the
                // app still starts with no workflows.
                try { File.Move(file, file + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")); }
                catch (Exception moveError) when (moveError is IOException or UnauthorizedAccessException) { }
                Log("Could not read saved workflows: " + ex.Message);
                Workflows = [];
            }
            finally
            {
                if (copy != null)
                {
                    try { File.Delete(copy); } catch (IOException) { }
                }
            }
        }
        // State is read even when there is no workflows file or it failed to load.
        LoadState();
    }

    // Written encrypted and verified before it replaces the saved file.
    public void Save()
    {
        lock (_gate)
        {
            Directory.CreateDirectory(AppPaths.DataDir);
            Directory.CreateDirectory(AppPaths.TempDir);
            var source = Path.Combine(AppPaths.TempDir,
                "workflows-" + Guid.NewGuid().ToString("N") + ".json");
            var sealing = Path.Combine(AppPaths.DataDir, "workflows.new.json.aegis");
            try
            {
                // The steps run in order: write the plaintext, encrypt it into a sibling file,
                // verify it, and only then move it over the saved file. A failure at any step
                // leaves the previous file in place. Exceptions still reach the caller after the
                // finally removes both temporary files.
                File.WriteAllText(source, JsonSerializer.Serialize(Workflows, Json));
                if (File.Exists(sealing)) File.Delete(sealing);
                AppVault.Instance.EncryptFile(source, sealing);
                AppVault.Instance.Verify(sealing);
                File.Move(sealing, AppPaths.WorkflowsFile, overwrite: true);
            }
            finally
            {
                try { File.Delete(source); } catch (IOException) { }
                try { if (File.Exists(sealing)) File.Delete(sealing); } catch (IOException) { }
            }
        }
    }

    /// <summary>Whether this exact file, at its current hash, was already dealt with by the named workflow.</summary>
    public bool WasHandled(string workflowId, string sha256)
    {
        // Matching ignores case, because every set uses OrdinalIgnoreCase.
        lock (_gate) return _done.TryGetValue(workflowId, out var seen) && seen.Contains(sha256);
    }

    public void MarkHandled(string workflowId, string sha256)
    {
        lock (_gate)
        {
            // New sets get the same case-insensitive comparer as those rebuilt in LoadState.
            if (!_done.TryGetValue(workflowId, out var seen))
                _done[workflowId] = seen = new(StringComparer.OrdinalIgnoreCase);
            // A hash already present returns before any write, so duplicates cost no disk access.
            // The set is updated before saving, so if the write fails the hash still counts as
            // handled until the state is next loaded from disk.
            if (!seen.Add(sha256)) return;
            try
            {
                Directory.CreateDirectory(AppPaths.DataDir);
                File.WriteAllText(AppPaths.WorkflowStateFile, JsonSerializer.Serialize(_done));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log("Could not save workflow state: " + ex.Message);
            }
        }
    }

    /// <summary>Forgets a workflow's history, so the next run checks everything again.</summary>
    public void ForgetHandled(string workflowId)
    {
        lock (_gate)
        {
            // The file is rewritten only when this id had a history to remove.
            if (_done.Remove(workflowId))
                try { File.WriteAllText(AppPaths.WorkflowStateFile, JsonSerializer.Serialize(_done)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Log("Could not save workflow state: " + ex.Message);
                }
        }
    }

    private void LoadState()
    {
        try
        {
            if (!File.Exists(AppPaths.WorkflowStateFile)) return;
            var raw = JsonSerializer.Deserialize<Dictionary<string, HashSet<string>>>(
                File.ReadAllText(AppPaths.WorkflowStateFile));
            if (raw == null) return;
            // The sets are rebuilt because System.Text.Json creates them with the default
            // case-sensitive comparer, which would miss a hash written in the other case.
            _done = raw.ToDictionary(kv => kv.Key,
                kv => new HashSet<string>(kv.Value, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            Log("Could not read workflow state: " + ex.Message);
            // Starting empty only means the next check of a folder re-reads the
            // files in it; it never skips one, so nothing is lost by it.
        }
    }

    private static void Log(string text)
    {
        // Logging failures are swallowed so that writing a log line never interrupts loading or
        // saving.
        try { File.AppendAllText(AppPaths.LogFile, $"[{DateTime.Now:u}] {text}{Environment.NewLine}"); }
        catch (IOException) { }
    }
}
