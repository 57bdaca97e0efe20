using System.Buffers.Binary;
using System.Data.Common;
using System.Security.Cryptography;
using Diktiergeraet.Contracts;
using Microsoft.Data.Sqlite;

namespace Diktiergeraet.Service.Accounts;

/// <summary>
/// Charged tells whether this request added to reserved_seconds and must be settled by Commit or
/// Release.
/// </summary>
internal sealed record Reservation(string AccountId, string ClientSessionId, long Seconds, bool Charged);

/// <summary>
/// WarningMinutes is set only on the commit that first crosses a more severe threshold.
/// </summary>
internal readonly record struct QuotaSnapshot(long GrantedSeconds, long RemainingSeconds, int? WarningMinutes = null);

/// <summary>
/// Atomic quota bookkeeping. Every mutation is one transaction, so a crash between reserving and
/// committing releases the reservation on the next start instead of charging the client.
/// </summary>
internal sealed class QuotaLedger
{
    public static readonly TimeSpan ReplayWindow = TimeSpan.FromHours(24);

    public const int MaxReplays = 3;
    public const int DuplicateRetryAfterSeconds = 2;

    // Severity descends, so the first match is the most serious threshold.
    private static readonly int[] WarningThresholds = [5, 20, 50];

    private const string Reserved = "RESERVED";
    private const string Committed = "COMMITTED";
    private const string Released = "RELEASED";

    private static readonly TimeSpan CleanupInterval = TimeSpan.FromMinutes(10);

    private readonly AccountDatabase _database;
    private readonly ServiceSettings _settings;
    private readonly TimeProvider _time;
    private DateTimeOffset _lastCleanup = DateTimeOffset.MinValue;

    public QuotaLedger(AccountDatabase database, ServiceSettings settings, TimeProvider time)
    {
        _database = database;
        _settings = settings;
        _time = time;

        // Anything left in RESERVED from a previous run belongs to a request that will never
        // commit; release it so the client can retry and accounts are not left blocked.
        var now = DbTime.ToDb(time.GetUtcNow());
        database.Run(db =>
        {
            // This runs once per ledger instance, before it serves any request.
            db.Exec("UPDATE jobs SET state = 'RELEASED', error_code = 'RESTART', finished_at = @now WHERE state = 'RESERVED'",
                ("@now", now));
            db.Exec("UPDATE accounts SET reserved_seconds = 0 WHERE reserved_seconds <> 0");
        });
    }

    /// <summary>
    /// Hash of all payload buffers in order, each length-prefixed, so different layouts of the
    /// same bytes cannot collide.
    /// </summary>
    public static string AudioHash(IReadOnlyList<ReadOnlyMemory<byte>> segments)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Each length is a fixed 8 bytes, little-endian, so the prefix is the same size for every
        // segment.
        Span<byte> length = stackalloc byte[sizeof(long)];
        foreach (var segment in segments)
        {
            BinaryPrimitives.WriteInt64LittleEndian(length, segment.Length);
            hash.AppendData(length);
            hash.AppendData(segment.Span);
        }

        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// The most severe threshold that this remaining balance has just crossed, or null when no
    /// announcement is due. A grant of a few minutes must not announce that 50 minutes are left
    /// before announcing anything else, which is why the severest crossed threshold wins.
    /// </summary>
    internal static int? CrossedThreshold(long grantedSeconds, long remainingSeconds)
    {
        foreach (var minutes in WarningThresholds)
        {
            // A threshold only applies when the grant is larger than it. With 600 s granted, the
            // 50- and 20-minute levels are skipped and 5 minutes fires once 300 s or less remain.
            if (minutes * 60L < grantedSeconds && remainingSeconds <= minutes * 60L)
            {
                return minutes;
            }
        }

        return null;
    }

    /// <summary>
    /// Reserve quota for an upload, or answer a replay of an earlier request. At most one of
    /// <see cref="Reservation"/> and <see cref="ApiFailure"/> is non-null.
    /// </summary>
    public (Reservation? Reservation, ApiFailure? Failure, QuotaSnapshot Quota) Reserve(
        string accountId, string clientSessionId, double audioSeconds, string audioHash,
        Platform platform, string appVersion)
    {
        var now = _time.GetUtcNow();
        // Round up: a 0.5 s clip still occupies one full unit of reserved quota.
        var seconds = Math.Max(1, (long) Math.Ceiling(audioSeconds));

        return _database.Run<(Reservation?, ApiFailure?, QuotaSnapshot)>(db =>
        {
            Cleanup(db, now);

            var account = db.Single("SELECT granted_seconds, used_seconds, reserved_seconds, blocked FROM accounts WHERE id = @a",
                r => new[] { r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), r.GetInt64(3) },
                ("@a", accountId));
            if (account is null)
            {
                // An unknown account gets an empty snapshot, not a partial one.
                return (null, ApiFailure.Unauthorized, default(QuotaSnapshot));
            }

            var granted = account[0];
            // Clamped to zero, so a balance that used_seconds has overshot reads as exhausted
            // rather than negative.
            var remaining = Math.Max(0, granted - account[1]);
            var quota = new QuotaSnapshot(granted, remaining);

            if (account[3] != 0)
            {
                return (null, ApiFailure.Blocked, quota);
            }

            var existing = db.Single("SELECT state, audio_hash, replays, created_at FROM jobs WHERE account_id = @a AND client_session_id = @c",
                r => new JobRow(r.GetString(0), DbTime.NullableString(r, 1), r.GetInt64(2), DbTime.Instant(r, 3)),
                ("@a", accountId), ("@c", clientSessionId));
            switch (existing)
            {
                // The same session is still reserved by another request. The client is told to
                // retry after two seconds instead of getting a second reservation.
                case { State: Reserved }:
                    return (null, new ApiFailure(409, "DUPLICATE_REQUEST", "Dieser Auftrag wird gerade noch verarbeitet.", QuotaLedger.DuplicateRetryAfterSeconds), quota);
                case { State: Committed }:
                    // The client never saw the response (timeout, dropped connection). Return the
                    // recorded outcome; the same request must not be charged twice.
                    if (existing.AudioHash != audioHash || now - existing.CreatedAt > ReplayWindow)
                    {
                        return (null, ApiFailure.Invalid("Diese Auftragskennung wurde schon für eine andere Aufnahme verwendet."), quota);
                    }
                    // Each committed session can be replayed at most MaxReplays times. After that
                    // the client is rate limited.
                    if (existing.Replays >= MaxReplays)
                    {
                        return (null, ApiFailure.RateLimited(60, "Zu viele Anfragen. Bitte kurz warten."), quota);
                    }
                    db.Exec("UPDATE jobs SET replays = replays + 1 WHERE account_id = @a AND client_session_id = @c",
                        ("@a", accountId), ("@c", clientSessionId));
                    // A replay is returned with Charged false, so Commit and Release leave the
                    // totals alone and the replayed request costs nothing.
                    return (new Reservation(accountId, clientSessionId, seconds, Charged: false), null, quota);
            }

            // This is checked before the size check so that an empty balance gets its own error
            // code.
            if (remaining <= 0)
            {
                return (null, new ApiFailure(402, "QUOTA_EXHAUSTED", "Dein Minutenguthaben ist aufgebraucht.", null), quota);
            }
            // Seconds reserved by uploads still in flight are subtracted too. With 300 s remaining
            // and 120 s reserved, a 200 s upload is refused.
            if (remaining - account[2] < seconds)
            {
                return (null, new ApiFailure(402, "QUOTA_INSUFFICIENT", "Dein restliches Minutenguthaben reicht für diese Aufnahme nicht.", null), quota);
            }

            var day = DbTime.Day(now);
            // Released jobs do not count toward the daily limit. Reserved ones do, so parallel
            // uploads cannot together exceed it.
            var usedToday = db.Scalar<long>("SELECT COALESCE(SUM(seconds), 0) FROM jobs WHERE account_id = @a AND day = @day AND state IN ('RESERVED', 'COMMITTED')",
                ("@a", accountId), ("@day", day));
            if (usedToday + seconds > _settings.AccountDailyMinutes * 60d)
            {
                return (null, new ApiFailure(429, "BUDGET_EXCEEDED", "Die Tagesgrenze für dein Konto ist erreicht. Morgen geht es weiter.", null), quota);
            }

            // Also resets the job when a released request is retried.
            db.Exec("""
                INSERT INTO jobs (account_id, client_session_id, state, seconds, audio_hash, created_at, day, platform, app_version)
                VALUES (@a, @c, 'RESERVED', @s, @hash, @now, @day, @platform, @version)
                ON CONFLICT(account_id, client_session_id) DO UPDATE SET
                state = 'RESERVED', seconds = excluded.seconds, audio_hash = excluded.audio_hash,
                created_at = excluded.created_at, finished_at = NULL, day = excluded.day,
                error_code = NULL, duration_ms = NULL, platform = excluded.platform,
                app_version = excluded.app_version, replays = 0
                """,
                ("@a", accountId), ("@c", clientSessionId), ("@s", seconds), ("@hash", audioHash),
                ("@now", DbTime.ToDb(now)), ("@day", day), ("@platform", DbText.Of(platform)), ("@version", appVersion));
            db.Exec("UPDATE accounts SET reserved_seconds = reserved_seconds + @s WHERE id = @a",
                ("@s", seconds), ("@a", accountId));

            return (new Reservation(accountId, clientSessionId, seconds, Charged: true), null, quota);
        });
    }

    /// <summary>
    /// Charge a successful transcription. If the reservation is already gone, the quota is
    /// settled and returned uncharged.
    /// </summary>
    public QuotaSnapshot Commit(Reservation reservation, long durationMilliseconds)
    {
        var now = _time.GetUtcNow();
        return _database.Run(db =>
        {
            // Uncharged replays and jobs that were already settled return the current balance
            // without a warning, because nothing changed.
            if (!reservation.Charged || !Finish(db, reservation, Committed, null, durationMilliseconds, now))
            {
                return Read(db, reservation.AccountId);
            }

            db.Exec("UPDATE accounts SET used_seconds = used_seconds + @s, quota_updated_at = @now WHERE id = @a",
                ("@s", reservation.Seconds), ("@now", DbTime.ToDb(now)), ("@a", reservation.AccountId));

            // Attribute the day to the one the reservation was made on, so a job that runs past
            // midnight is still counted against the day it was admitted for.
            var day = db.Scalar<string?>("SELECT day FROM jobs WHERE account_id = @a AND client_session_id = @c",
                ("@a", reservation.AccountId), ("@c", reservation.ClientSessionId)) ?? DbTime.Day(now);
            // Totals are grouped per admission day, so one commit adds one job and its reserved
            // seconds.
            db.Exec("INSERT INTO daily (day, jobs, audio_seconds) VALUES (@day, 1, @s) ON CONFLICT(day) DO UPDATE SET jobs = jobs + 1, audio_seconds = audio_seconds + excluded.audio_seconds",
                ("@day", day), ("@s", reservation.Seconds));

            var snapshot = Read(db, reservation.AccountId);
            var warned = db.Scalar<long?>("SELECT warned_minutes FROM accounts WHERE id = @a",
                ("@a", reservation.AccountId));
            // A warning is recorded only when it is more severe than the last one stored. Each
            // level is therefore announced once, and a later commit that stays under the same
            // level stays silent.
            if (CrossedThreshold(snapshot.GrantedSeconds, snapshot.RemainingSeconds) is { } minutes &&
                (warned is null || minutes < warned))
            {
                db.Exec("UPDATE accounts SET warned_minutes = @w WHERE id = @a",
                    ("@w", minutes), ("@a", reservation.AccountId));
                snapshot = snapshot with { WarningMinutes = minutes };
            }

            return snapshot;
        });
    }

    /// <summary>
    /// A failed job gives its reserved seconds back. Uncharged replays have nothing to release.
    /// </summary>
    public void Release(Reservation reservation, string errorCode)
    {
        if (!reservation.Charged)
        {
            return;
        }

        var now = _time.GetUtcNow();
        _database.Run(db => Finish(db, reservation, Released, errorCode, null, now));
    }

    /// <summary>
    /// Counts errors per day and code, independently of any reservation.
    /// </summary>
    public void CountError(string errorCode)
    {
        var day = DbTime.Day(_time.GetUtcNow());
        _database.Run(db => db.Exec("INSERT INTO daily_errors (day, error_code, count) VALUES (@day, @code, 1) ON CONFLICT(day, error_code) DO UPDATE SET count = count + 1",
            ("@day", day), ("@code", errorCode)));
    }

    public QuotaSnapshot Snapshot(string accountId) => _database.Run(db => Read(db, accountId));

    /// <returns>False when the reservation is no longer there, so the caller must not have changed
    /// the account totals. Exec returns the affected rows, which guards double settlement.</returns>
    private static bool Finish(Db db, Reservation reservation, string state, string? errorCode, long? durationMilliseconds, DateTimeOffset now)
    {
        // The state = 'RESERVED' condition makes settling one-way. A second Commit or Release, or
        // one after a restart released the job, matches no row and returns false.
        if (db.Exec("""
            UPDATE jobs SET state = @state, error_code = @code, duration_ms = @ms, finished_at = @now
            WHERE account_id = @a AND client_session_id = @c AND state = 'RESERVED'
            """,
            ("@state", state), ("@code", errorCode), ("@ms", durationMilliseconds), ("@now", DbTime.ToDb(now)),
            ("@a", reservation.AccountId), ("@c", reservation.ClientSessionId)) != 1)
        {
            return false;
        }

        // MAX(0, …) keeps the counter from going negative if the constructor already zeroed it
        // after a restart.
        db.Exec("UPDATE accounts SET reserved_seconds = MAX(0, reserved_seconds - @s) WHERE id = @a",
            ("@s", reservation.Seconds), ("@a", reservation.AccountId));
        return true;
    }

    private static QuotaSnapshot Read(Db db, string accountId)
    {
        var row = db.Single("SELECT granted_seconds, used_seconds FROM accounts WHERE id = @a",
            r => new[] { r.GetInt64(0), r.GetInt64(1) }, ("@a", accountId));
        return row is null
            ? default
            : new QuotaSnapshot(row[0], Math.Max(0, row[0] - row[1]));
    }

    private sealed record JobRow(string State, string? AudioHash, long Replays, DateTimeOffset CreatedAt);

    private void Cleanup(Db db, DateTimeOffset now)
    {
        // The first call always cleans up, because _lastCleanup starts at MinValue. After that,
        // cleanup runs at most once per CleanupInterval.
        if (now - _lastCleanup < CleanupInterval)
        {
            return;
        }
        _lastCleanup = now;

        var cutoff = DbTime.ToDb(now - ReplayWindow);
        // Hashes are only needed to recognise a replay. Dropping them after the window keeps the
        // stored state covering the same 24 hours as the idempotency promise.
        db.Exec("UPDATE jobs SET audio_hash = NULL WHERE audio_hash IS NOT NULL AND created_at < @cutoff",
            ("@cutoff", cutoff));
        // Only released jobs are deleted. Committed rows stay so that daily sums and the
        // session-reuse check still see them.
        db.Exec("DELETE FROM jobs WHERE state = 'RELEASED' AND created_at < @cutoff", ("@cutoff", cutoff));
    }
}
