/*
 * Defines a character range of page text to black out, and the switches that choose which kinds of
 * data are searched for. RedactionMapper passes the options to the finders and turns the ranges
 * into rectangles.
 */
using System;
using System.Collections.Generic;
using ReceiptCapture.Core.Models;

namespace ReceiptCapture.Core.Redaction;

/// <summary>
/// A span of page text that should be blacked out.
/// </summary>
public sealed record SensitiveMatch(SensitiveKind Kind, int Start, int Length)
{
    /// <summary>
    /// End is exclusive: Start 4 and Length 11 give End 15, which matches the half-open overlap
    /// test in RedactionMapper.
    /// </summary>
    public int End => Start + Length;
}

/// <summary>
/// The properties are init-only, so an options object cannot change after it is built.
/// </summary>
public sealed class FindOptions
{
    public bool Ssn { get; init; } = true;
    public bool Mrn { get; init; } = false;
    public bool Phone { get; init; } = true;
    public bool Email { get; init; } = true;
    public bool CreditCard { get; init; } = true;
    public bool DateOfBirth { get; init; } = true;
    public bool Ein { get; init; } = true;
    public bool BankAccount { get; init; } = true;
    public bool RoutingNumber { get; init; } = true;
    public bool DriversLicense { get; init; } = true;
    public bool Passport { get; init; } = true;
    public bool Address { get; init; } = true;
    /// <summary>
    /// From here down there are no initialisers, so these kinds stay off unless a caller sets them.
    /// </summary>
    public bool HealthPlanId { get; init; }
    public bool RxNumber { get; init; }
    public bool ZipCode { get; init; }
    public bool IpAddress { get; init; }
    public bool Url { get; init; }
    public bool Fax { get; init; }
    public bool AgeOver89 { get; init; }
    public bool AllDates { get; init; }
    public bool CardCvv { get; init; }
    public bool CardExpiry { get; init; }
    public bool CardTrackData { get; init; }

    /// <summary>Extra strings to always redact.</summary>
    public IReadOnlyList<string> CustomTerms { get; init; } = Array.Empty<string>();
}
