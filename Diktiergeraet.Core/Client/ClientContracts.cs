/*
 * Immutable records for what the dictation client reports and is configured with: notices, preview
 * content with retry and storage flags, reinsert outcomes, and controller options whose defaults
 * hold unless set in an initializer.
 */
using System.Text.Json;
using Diktiergeraet.Contracts;
using Diktiergeraet.Core.Session;

namespace Diktiergeraet.Core.Client;

public sealed record DictationNotice(NoticeKind Kind, string Message, string Code = "", PreviewAction Action = PreviewAction.None);

public sealed record PreviewContent(
    string Text,
    string Message,
    bool CanRetry,
    string Code = "",
    string Detail = "",
    PreviewAction Action = PreviewAction.None,
    bool Stored = false);

public sealed record ReinsertOutcome(ReinsertResult Result, InsertBlockReason Reason = InsertBlockReason.None);

public sealed record DictationControllerOptions
{
    public string Locale { get; init; } = "de-AT";
    public TimeSpan MinimumRecording { get; init; } = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// These settings are delegates, so each call reads the current value and a caller can change
    /// behaviour without rebuilding the options.
    /// </summary>
    public Func<bool> RefocusOriginalTarget { get; init; } = () => true;
    public Func<ModeOverride> Mode { get; init; } = () => ModeOverride.Auto;
    public Func<bool> AllowDictationInTerminal { get; init; } = () => false;
    public Func<bool> AllowMultilineInTerminal { get; init; } = () => false;
    public Func<bool> AccountMode { get; init; } = () => false;
    /// <summary>
    /// Swapping in another TimeProvider lets tests control the clock.
    /// </summary>
    public TimeProvider TimeProvider { get; init; } = TimeProvider.System;
    public TimeSpan RetryRetention { get; init; } = TimeSpan.FromMinutes(10);
    public TimeSpan SlowProcessingAfter { get; init; } = TimeSpan.FromSeconds(10);
    public Func<bool> NetworkAvailable { get; init; } = () => true;
    /// <summary>
    /// This has no default and stays null unless supplied.
    /// </summary>
    public IPendingRecordings? Pending { get; init; }
}
