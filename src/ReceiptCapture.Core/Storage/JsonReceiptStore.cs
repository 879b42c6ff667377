/*
 * Keeps the receipt list as one JSON file, read and written through Vault.ReadText and
 * Vault.WriteText, so it is sealed whenever a vault is given. A list found plain while a vault is
 * present is saved again sealed. A file that can't be decrypted or parsed is moved aside rather
 * than overwritten by the next save, and LoadProblem says so for the status line.
 */
using System.Text.Json;
using ReceiptCapture.Core.Security;

namespace ReceiptCapture.Core.Storage;

/// <summary>The receipt history as a JSON array in one file.</summary>
public sealed class JsonReceiptStore : IReceiptStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private readonly string _path;
    private readonly Vault? _vault;

    public JsonReceiptStore(string path, Vault? vault)
    {
        _path = path;
        _vault = vault;
    }

    /// <summary>One sentence about the last load when the file couldn't be read; null when it loaded.</summary>
    public string? LoadProblem { get; private set; }

    public List<Receipt> Load()
    {
        LoadProblem = null;
        if (!File.Exists(_path)) return new List<Receipt>();

        List<Receipt>? receipts;
        bool wasProtected;
        try
        {
            var text = Vault.ReadText(_vault, _path, out wasProtected);
            if (string.IsNullOrWhiteSpace(text)) return new List<Receipt>();
            receipts = JsonSerializer.Deserialize<List<Receipt>>(text, Options);
        }
        catch (Exception ex) when (ex is JsonException or VaultException)
        {
            var aside = SetAside();
            LoadProblem = $"Your saved receipts couldn't be opened, so the list starts empty; the old file was kept as {Path.GetFileName(aside)}.";
            return new List<Receipt>();
        }

        receipts ??= new List<Receipt>();
        if (_vault != null && !wasProtected) Save(receipts);
        return receipts;
    }

    /// <summary>Vault.WriteText creates the folder and replaces the file only once it is whole.</summary>
    public void Save(IEnumerable<Receipt> receipts) =>
        Vault.WriteText(_vault, _path, JsonSerializer.Serialize(receipts.ToList(), Options));

    /// <summary>Moves the unreadable file to a dated name beside it and returns that name.</summary>
    private string SetAside()
    {
        var aside = $"{_path}.unreadable-{DateTime.Now:yyyyMMdd-HHmmss}";
        for (var n = 2; File.Exists(aside); n++) aside = $"{_path}.unreadable-{DateTime.Now:yyyyMMdd-HHmmss}-{n}";
        File.Move(_path, aside);
        return aside;
    }
}
