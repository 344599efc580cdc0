using System;
using System.Collections.Generic;

namespace Welsabex.Boundary;

/// <summary>The reason a drop was asked for, as written on the wire, with the code it maps to.</summary>
public sealed record HeadsUpDropRequestReason(string Wire)
{
    /// <summary>
    /// Matched ordinally, so `Blocked` or `OUT_OF_TIME` reads as Unknown. The wire word itself
    /// stays in Wire, so an unlisted reason is still written back exactly as it was read.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, HeadsUpDropRequestReasonCode> Codes =
        new Dictionary<string, HeadsUpDropRequestReasonCode>(StringComparer.Ordinal)
        {
            ["out_of_time"] = HeadsUpDropRequestReasonCode.OutOfTime,
            ["blocked"] = HeadsUpDropRequestReasonCode.Blocked,
            ["low_value"] = HeadsUpDropRequestReasonCode.LowValue,
            ["cosmetic"] = HeadsUpDropRequestReasonCode.Cosmetic,
            ["superseded"] = HeadsUpDropRequestReasonCode.Superseded,
            ["needs_decision"] = HeadsUpDropRequestReasonCode.NeedsDecision,
            ["finding"] = HeadsUpDropRequestReasonCode.Finding,
            ["other"] = HeadsUpDropRequestReasonCode.Other,
        };

    /// <summary>The code for <see cref="Wire"/>, or <see cref="HeadsUpDropRequestReasonCode.Unknown"/> for a word not listed.</summary>
    public HeadsUpDropRequestReasonCode Code => Codes.GetValueOrDefault(Wire, HeadsUpDropRequestReasonCode.Unknown);
}
