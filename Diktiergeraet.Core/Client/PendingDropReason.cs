namespace Diktiergeraet.Core.Client;

/// <summary>Why a pending recording was dropped.</summary>
public enum PendingDropReason
{
    /// <summary>
    /// Expired means the pending recording was dropped after waiting too long.
    /// </summary>
    Expired,
    Rejected,
    QuotaUsedUp,
    NoSpeech,
    Unreadable,
    ForeignAccount,
}
