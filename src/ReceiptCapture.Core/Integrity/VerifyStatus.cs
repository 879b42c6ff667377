/*
 * Declares six per-file verdicts. Matches and Changed compare hashes, Missing and Added compare
 * the manifest against disk, and Unreadable and NotRecorded mark files without a comparable
 * digest.
 */
namespace ReceiptCapture.Core.Integrity;

/// <summary>The state of one file against its SHA-256 in a verification manifest.</summary>
public enum VerifyStatus
{
    Matches,      // present, readable, hash identical to the recorded one
    Changed,      // present and readable, but a different hash
    Missing,      // listed in the manifest, not on disk
    Added,        // on disk under the manifest root, not listed in the manifest
    Unreadable,   // on disk but could not be opened
    NotRecorded,  // carries no hash, so there is no digest to compare against
}
