using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ReceiptCapture.Core.Integrity;

/// <summary>
/// One string in the list. Size and fingerprint answer two different questions: size is a
/// quick “it's the same length”, and the fingerprint is “it's the same string”.
/// </summary>
/// <param name="Size">In bytes, as the string was when the list was made.</param>
/// <param name="Error">Set when the string couldn't be read to fingerprint it. Size is unknown and hash empty, and a check calls this out rather than trusting a half-made record.</param>
public sealed record ManifestEntry(
    /// <summary>Forward-slashed, relative to the folder the list covers. So the list still checks out after the whole folder moves.</summary>
    string Path,
    long Size,
    string Sha256,
    /// <summary>In UTC. Recorded for the person reading the list; the check never compares it.</summary>
    DateTimeOffset Modified,
    string? Error = null);

/// <summary>One line in the list's own history: who made it, or who checked it, and when.</summary>
public sealed record CustodyEvent(
    /// <param name="At">When it happened.</param>
    DateTimeOffset At,
    /// <param name="By">Who. Shown as typed.</param>
    string By,
    /// <param name="Action">“Created” when the list was made; whatever the caller says when it checks one.</param>
    string Action,
    /// <param name="Detail">What was checked, or a note about how the list was made.</param>
    string Detail);

/// <summary>
/// The one thing kept past the end of a job: a list of what is in the folder, made when the
/// work was done and checkable later, with no Aegis Docs and no internet.
///
/// Honestly, this is an integrity list (tamper detection), because anyone can rewrite
/// the whole thing. It is not a signature from a signer's own key. What it does is make the
/// question “is this bundle the one we made at the time” answerable per string.
/// </summary>
public sealed class IntegrityManifest
{
    /// <summary>One over format, so a list made by an older build of the program can still be read by a new one.</summary>
    public const int CurrentFormat = 1;

    public int Format { get; set; } = CurrentFormat;
    /// <summary>The product that made it.</summary>
    public string Tool { get; set; } = "";

    /// <summary>The person who ran the job.</summary>
    public string CreatedBy { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public string FolderName { get; set; } = "";

    /// <summary>What the work was for. The job's own output does not ask for this.</summary>
    public string Matter { get; set; } = "";

    /// <summary>The firm or person the list is prepared for.</summary>
    public string PreparedBy { get; set; } = "";

    /// <summary>What was asked for and what the firm checked before handing it over.</summary>
    public string Notes { get; set; } = "";

    public List<ManifestEntry> Entries { get; set; } = [];

    /// <summary>Who made the list and who has done what to it since (made, checked).</summary>
    public List<CustodyEvent> Events { get; set; } = [];

    /// <summary>
    /// SHA-256 of the canonical listing (path, size, hash, and whether the string could be
    /// read, one per line, in the listing order). Lets a client know the list itself wasn't
    /// rewritten while they weren't looking.
    /// </summary>
    /// <remarks>
    /// Set by IntegrityChecker.Create when the list is made. <see cref="ToJson"/> writes it as
    /// held and never recomputes it, so a list edited by hand stays caught after a later save.
    /// </remarks>
    public string Fingerprint { get; set; } = "";

    // ---- Derived, for display -------------------------------------------------

    [JsonIgnore] public int FileCount => Entries.Count;
    [JsonIgnore] public long TotalBytes => Entries.Sum(e => e.Size);

    /// <summary>True when <see cref="Fingerprint"/> is what this list's own strings and sizes hash to.</summary>
    [JsonIgnore]
    public bool FingerprintIsIntact =>
        string.Equals(Fingerprint, ComputeFingerprint(), StringComparison.OrdinalIgnoreCase);

    // ---- Fingerprint ----------------------------------------------------------

    /// <summary>
    /// The listing's own fingerprint: SHA-256 over a canonical text form, one line per string:
    /// path, size, hash, and whether the string was readable when the list was made. Ordinal so
    /// the bytes are the same whatever the culture of the machine making it.
    /// </summary>
    public string ComputeFingerprint()
    {
        var c = new StringBuilder();
        foreach (var e in Entries.OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(x => x.Path, StringComparer.Ordinal))
        {
            c.Append(e.Path).Append('|')
             .Append(e.Size).Append('|')
             .Append(e.Sha256).Append('|')
             .Append(e.Error ?? "").Append('\n');
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(c.ToString()))).ToLowerInvariant();
    }

    // ---- Read / write ---------------------------------------------------------

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public void AddEvent(DateTimeOffset at, string by, string action, string detail)
        => Events.Add(new CustodyEvent(at, by, action, detail));

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public void Save(string path) => File.WriteAllText(path, ToJson(), new UTF8Encoding(false));

    public static IntegrityManifest Load(string path)
    {
        try
        {
            var m = JsonSerializer.Deserialize<IntegrityManifest>(File.ReadAllText(path), Json)
                    ?? throw new InvalidDataException("empty");
            if (m.Format > CurrentFormat)
                throw new InvalidDataException(
                    $"{Path.GetFileName(path)} was made by a newer version of Aegis Docs. Update the program to read it.");
            if (m.Entries is null) throw new InvalidDataException("no entries");
            m.Events ??= [];
            return m;
        }
        catch (JsonException)
        {
            throw new InvalidDataException($"{Path.GetFileName(path)} isn't an Aegis Docs integrity manifest, or it is damaged.");
        }
    }
}
