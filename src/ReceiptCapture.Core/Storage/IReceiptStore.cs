namespace ReceiptCapture.Core.Storage;

/// <summary>Persistence for the receipt history. Implementations must be safe to read and write repeatedly for the life of the process.</summary>
public interface IReceiptStore
{
    /// <summary>Returns every stored receipt in insertion order. A missing or empty store returns an empty list, never null.</summary>
    List<Receipt> Load();
    /// <summary>Replaces the whole store with the given receipts, in the given order.</summary>
    void Save(IEnumerable<Receipt> receipts);
}
