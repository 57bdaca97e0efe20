/*
 * Gathers figures for an admin view from SQLite and from live in-memory objects: the load gate,
 * the audio budget and the runtime settings. Admins can also change settings, block accounts and
 * grant audio time. Stats runs all of its queries inside one _database.Run callback. Settings
 * mixes one database count with runtime and budget values. UpdateSettings hands the request to
 * RuntimeSettings and then rebuilds Settings. Block and Grant write first, then re-read the row
 * through Find, which shares ReadAccount's column order with Accounts.
 */
using System.Data.Common;
using Diktiergeraet.Contracts;
using Diktiergeraet.Service.Http;
using Diktiergeraet.Service.Usage;
using Microsoft.Data.Sqlite;

namespace Diktiergeraet.Service.Accounts;

/// <summary>The server admin's numbers and settings. Everything is computed fresh off the database and the
/// live limiters.</summary>
internal sealed class AdminService
{
    private readonly AccountDatabase _database;
    private readonly ServiceSettings _settings;
    private readonly RuntimeSettings _runtime;
    private readonly AudioBudget _budget;
    private readonly TimeProvider _time;
    private readonly LoadGate _load;

    /// <summary>One grant never exceeds about 69 days of audio — it keeps a typo from granting something
    /// nonsensical.</summary>
    public const long MaxGrantSeconds = 6_000_000;

    /// <summary>Lists cap at 5000 rows — a sample for an admin page, not an export.</summary>
    private const int ListLimit = 5_000;

    /// <summary>Latency percentiles come from the most recent jobs only, so the query stays cheap.</summary>
    private const int LatencySample = 500;

    public AdminService(
        AccountDatabase database, ServiceSettings settings, RuntimeSettings runtime,
        AudioBudget budget, TimeProvider time, LoadGate load)
    {
        _database = database;
        _settings = settings;
        _runtime = runtime;
        _budget = budget;
        _time = time;
        _load = load;
    }

    public AdminStats Stats()
    {
        var now = _time.GetUtcNow();
        var day = DbTime.Day(now);
        return _database.Run(db =>
        {
            // The three counts are all accounts, accounts with a verification time, and accounts
            // whose blocked column is any non-zero value.
            var accounts = new AdminAccountCounts(
                db.Scalar<int>("SELECT COUNT(*) FROM accounts"),
                db.Scalar<int>("SELECT COUNT(*) FROM accounts WHERE verified_at IS NOT NULL"),
                db.Scalar<int>("SELECT COUNT(*) FROM accounts WHERE blocked <> 0"));

            // Only sessions that might still be used.
            var sessions = db.Scalar<int>("SELECT COUNT(*) FROM sessions WHERE expires_at > @now",
                ("@now", DbTime.ToDb(now)));

            // COALESCE makes a day with no daily rows read as 0 instead of NULL.
            var today = new AdminJobCounts(
                db.Scalar<long>("SELECT COALESCE(SUM(jobs), 0) FROM daily WHERE day = @day", ("@day", day)),
                db.Scalar<long>("SELECT COALESCE(SUM(audio_seconds), 0) FROM daily WHERE day = @day", ("@day", day)));
            var total = new AdminJobCounts(
                db.Scalar<long>("SELECT COALESCE(SUM(jobs), 0) FROM daily"),
                db.Scalar<long>("SELECT COALESCE(SUM(audio_seconds), 0) FROM daily"));

            var errors = db.Query("SELECT error_code, count FROM daily_errors WHERE day = @day ORDER BY error_code",
                    r => (code: r.GetString(0), count: r.GetInt64(1)), ("@day", day))
                .ToDictionary(e => e.code, e => e.count, StringComparer.Ordinal);

            // Takes the 500 most recently finished committed jobs that have a duration, newest
            // first. The sort below reorders them by duration.
            var durations = db.Query(
                    $"SELECT duration_ms FROM jobs WHERE state = 'COMMITTED' AND duration_ms IS NOT NULL " +
                    $"ORDER BY finished_at DESC LIMIT {LatencySample}",
                    r => r.GetInt64(0))
                .ToList();
            // Percentile indexes into an ascending list. Without this sort it would pick by finish
            // time, not by duration.
            durations.Sort();

            // These figures come from the live LoadGate, not from the database.
            var load = new AdminLoad(_load.Running, _load.Queued, _load.MaxConcurrent, _load.MaxQueued, _load.RejectedToday);
            var registration = _runtime.Registration;
            return new AdminStats(accounts, sessions, today, total, errors, Percentile(durations, 0.50),
                Percentile(durations, 0.95), load, registration);
        });
    }

    public AdminSettings Settings()
    {
        var now = _time.GetUtcNow();
        // Midnight UTC of the current day. Accounts created at or after it count as registered
        // today.
        var dayStart = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero);
        var registeredToday = _database.Run(db => db.Scalar<int>("SELECT COUNT(*) FROM accounts WHERE created_at >= @start",
            ("@start", DbTime.ToDb(dayStart))));
        // Used minutes are rounded to two decimals; the limits are passed through unchanged.
        return new AdminSettings(_runtime.FreeMinutes, _runtime.Registration, registeredToday, _settings.MaxNewAccountsPerDay,
            _settings.NewAccountsPerNetworkPerDay, Math.Round(_budget.UsedMinutesToday, 2), _budget.LimitMinutes,
            Math.Round(_budget.UsedMinutesThisMonth, 2), _budget.MonthlyLimitMinutes);
    }

    /// <summary>Saves the changed fields, keeping the rest as they are.</summary>
    public (AdminSettings? Result, ApiFailure? Failure) UpdateSettings(AdminSettingsRequest request)
    {
        var failure = _runtime.Update(request);
        // On success the answer is a freshly built Settings, so it shows the saved values together
        // with current counts.
        return failure is null ? (Settings(), null) : (null, failure);
    }

    /// <summary>All accounts, oldest first — no pagination.</summary>
    public IReadOnlyList<AdminAccount> Accounts() => _database.Run(db =>
        db.Query($"SELECT id, email, created_at, granted_seconds, used_seconds, blocked FROM accounts " +
                 $"ORDER BY created_at, id LIMIT {ListLimit}", ReadAccount));

    public AdminAccount? Block(string accountId, bool blocked) => _database.Run(db =>
    {
        db.Exec("UPDATE accounts SET blocked = @b WHERE id = @id",
            ("@b", blocked ? 1 : 0), ("@id", accountId));
        // Returns null when no account has that id, because the update then changed nothing.
        return Find(db, accountId);
    });

    /// <summary>Adds audio time — a positive integer of seconds, between 1 and
    /// <see cref="MaxGrantSeconds"/>. Refills a sold-out account and re-arms its low-quota warning for the
    /// new level.</summary>
    public (AdminAccount? Account, ApiFailure? Failure) Grant(string accountId, long seconds)
    {
        // The range is checked before the database is touched. For example, 0 and 6,000,001 are
        // both rejected.
        if (seconds < 1 || seconds > MaxGrantSeconds)
            return (null, ApiFailure.Invalid($"seconds muss zwischen 1 und {MaxGrantSeconds} liegen."));
        var now = DbTime.ToDb(_time.GetUtcNow());
        return _database.Run<(AdminAccount?, ApiFailure?)>(db =>
        {
            var updated = db.Exec(
                "UPDATE accounts SET granted_seconds = granted_seconds + @s, quota_updated_at = @now " +
                "WHERE id = @id",
                ("@s", seconds), ("@now", now), ("@id", accountId));
            // An unknown id yields (null, null): neither an account nor a failure.
            if (updated != 1 || Find(db, accountId) is not { } account) return (null, null);
            // Clamped at 0 when usage exceeds the grant. For example, granted 7200 and used 1800
            // leave 5400.
            var remaining = Math.Max(0, account.GrantedSeconds - account.UsedSeconds);
            // Sets warned_minutes from the new grant and remainder. The returned account was read
            // before this write.
            db.Exec("UPDATE accounts SET warned_minutes = @w WHERE id = @id",
                ("@w", QuotaLedger.CrossedThreshold(account.GrantedSeconds, remaining)), ("@id", accountId));
            return (account, null);
        });
    }

    private static AdminAccount? Find(Db db, string accountId) => db.Single(
        "SELECT id, email, created_at, granted_seconds, used_seconds, blocked FROM accounts WHERE id = @id",
        ReadAccount, ("@id", accountId));

    /// <summary>
    /// Column positions must match the SELECT lists in Accounts and Find. blocked reads as true for
    /// any non-zero value.
    /// </summary>
    private static AdminAccount ReadAccount(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), DbTime.Instant(r, 2), r.GetInt64(3), r.GetInt64(4), r.GetInt64(5) != 0);

    /// <summary>
    /// Nearest-rank percentile at index ceil(fraction·n)−1. With n=10, p50 is index 4 (the 5th
    /// smallest) and p95 is index 9 (the largest). With n=1 both give index 0, and an empty list
    /// gives null.
    /// </summary>
    private static long? Percentile(List<long> sorted, double fraction) =>
        sorted.Count == 0 ? null : sorted[Math.Max(0, (int)Math.Ceiling(fraction * sorted.Count) - 1)];
}
