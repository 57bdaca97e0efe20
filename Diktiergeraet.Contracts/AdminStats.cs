/*
 * Immutable record combining account, session and job counts, today's errors by key, load and
 * registration mode; the two latency percentiles are nullable.
 */
namespace Diktiergeraet.Contracts;

public sealed record AdminStats(
    AdminAccountCounts Accounts,
    int ActiveSessions,
    AdminJobCounts Today,
    AdminJobCounts Total,
    IReadOnlyDictionary<string, long> ErrorsToday,
    long? LatencyP50Ms,
    long? LatencyP95Ms,
    AdminLoad Load,
    RegistrationMode Registration);
