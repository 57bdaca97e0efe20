namespace Diktiergeraet.Core.Client;

/// <summary>Why a transcript was not put into a window (spec §4.3, §22).</summary>
public sealed record InsertOutcome(bool Success, Session.InsertBlockReason Reason = Session.InsertBlockReason.None);
