namespace ReceiptCapture.Core.Documents;

/// <summary>How aggressively to recompress a document's retained objects: Smaller keeps readers and signatures happy, Smallest produces the smallest file.</summary>
public enum CompressLevel
{
    /// <summary>Level-9 compression; keeps readers and digital signatures working.</summary>
    Smaller,
    /// <summary>Object-stream packing; smallest output, less compatible with some readers.</summary>
    Smallest,
}
