/*
 * Declares only the severity scale, ordered High, Medium, Low.
 */
namespace ReceiptCapture.Core.Compliance;

/// <summary>How serious a finding is: High is what stops a clean compliance answer, Medium asks for a look, Low reports.</summary>
public enum FindingSeverity
{
    High,
    Medium,
    Low,
}
