/*
 * Immutable record of running and queued counts beside their limits, plus rejections today.
 */
namespace Diktiergeraet.Contracts;

public sealed record AdminLoad(int Running, int Queued, int MaxConcurrent, int MaxQueued, long RejectedToday);
