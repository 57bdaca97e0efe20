/*
 * Immutable settings for a pending queue, each with a default: clock, retention, count and byte
 * limits, retry limits and delays, and callbacks for current conditions.
 */
using System;
using System.Collections.Generic;

namespace Diktiergeraet.Core.Client;

public sealed record PendingQueueOptions
{
    public TimeProvider TimeProvider { get; init; } = TimeProvider.System;
    public TimeSpan Retention { get; init; } = TimeSpan.FromHours(24);
    public int MaxCount { get; init; } = 20;
    /// <summary>
    /// 200 MiB (209,715,200 bytes), with long literals so the product is computed as long.
    /// </summary>
    public long MaxBytes { get; init; } = 200L * 1024L * 1024L;
    public int MaxAutoAttempts { get; init; } = 3;
    public IReadOnlyList<TimeSpan> RetryDelays { get; init; } =
    [
        TimeSpan.FromSeconds(15),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15)
    ];
    /// <summary>
    /// Defaults report account mode off, the network up and sending allowed.
    /// </summary>
    public Func<bool> AccountMode { get; init; } = static () => false;
    public Func<bool> NetworkAvailable { get; init; } = static () => true;
    public Func<bool> CanSend { get; init; } = static () => true;
    public Func<string?> Owner { get; init; } = static () => "";
}
