namespace ReceiptCapture.Core.Security;

/// <summary>Supplies the local key that keeps a verification seal from being forged by anyone without access to the machine. Implementations differ per platform, but all of them only ever reveal the key to the current user.</summary>
public interface IKeyProvider
{
    /// <summary>Returns the key bytes. Generates and protects the key on first use; returns the same key on later calls.</summary>
    byte[] GetKey();
}
