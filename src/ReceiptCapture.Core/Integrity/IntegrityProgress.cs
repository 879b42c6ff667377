/*
 * What IntegrityChecker reports while it fingerprints or checks: the file in hand and how far along
 * the run is, and the per-file answer a check gives.
 */
namespace ReceiptCapture.Core.Integrity;

/// <summary>Progress through a run. Done counts files finished, so it starts at 0; an empty Path marks the end.</summary>
public sealed record IntegrityProgress(string Path, int Done, int Total);

/// <summary>One file's result when a folder is checked against a manifest.</summary>
public sealed record VerifyItem(
    string Path,
    VerifyStatus Status,
    string? ExpectedSha256,
    string? ActualSha256,
    long? ExpectedSize,
    long? ActualSize,
    string Detail);
