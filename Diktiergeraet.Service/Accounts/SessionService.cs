using System.Security.Cryptography;
using System.Text;
using Diktiergeraet.Contracts;
using Diktiergeraet.Service.Security;
using Microsoft.Data.Sqlite;

namespace Diktiergeraet.Service.Accounts;

/// <summary>Outcome of authenticating a session bearer.</summary>
internal enum SessionState
{
    Ok,
    Unauthorized,
    /// <summary>The session is valid, but its account is blocked.</summary>
    Blocked,
}

internal sealed class SessionService
{
    /// <summary>Session lifetime — 60 days from login or from the last <see cref="Refresh"/>.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(60);

    /// <summary>How long a token replaced by <see cref="Refresh"/> still authenticates.</summary>
    public static readonly TimeSpan PreviousTokenGrace = TimeSpan.FromMinutes(5);

    /// <summary>How long after the last recorded use a request writes <c>last_seen_at</c> again, so a burst of requests writes once.</summary>
    private static readonly TimeSpan TouchInterval = TimeSpan.FromSeconds(60);

    /// <summary>Prefix of every session token; <see cref="Authenticate"/> rejects bearers without it.</summary>
    public const string TokenPrefix = "dgs_";

    /// <summary>Most sessions an account may hold. At the cap, a new login replaces the device seen least recently.</summary>
    public const int MaxDevicesPerAccount = 10;

    private readonly AccountDatabase _database;
    private readonly TimeProvider _time;

    public SessionService(AccountDatabase database, TimeProvider time)
    {
        _database = database;
        _time = time;
    }

    /// <summary>Registers a new session for the account and returns the raw token, its expiry and the fresh device id.</summary>
    internal static (string Token, DateTimeOffset ExpiresAt, string DeviceId) Create(
        Db db,
        string accountId,
        string? deviceName,
        Platform platform,
        DateTimeOffset now)
    {
        // Expired rows of this account leave first, so they do not count against the cap.
        db.Exec(
            "DELETE FROM sessions WHERE account_id = @a AND expires_at <= @now",
            ("@a", accountId),
            ("@now", DbTime.ToDb(now)));

        // At the cap the device not seen for longest goes, and the new one lands in its place — LRU, never a refusal at login.
        while (db.Scalar<long>(
                   "SELECT COUNT(*) FROM sessions WHERE account_id = @a",
                   ("@a", accountId)) >= MaxDevicesPerAccount)
            db.Exec(
                "DELETE FROM sessions WHERE device_id = (SELECT device_id FROM sessions WHERE account_id = @a ORDER BY last_seen_at, created_at LIMIT 1)",
                ("@a", accountId));

        var token = TokenPrefix + Tokens.NewToken();
        var deviceId = Ids.New("d_");
        var expiresAt = now + Lifetime;
        db.Exec(
            "INSERT INTO sessions (device_id, account_id, device_name, platform, token_hash, created_at, last_seen_at, expires_at) " +
            "VALUES (@d, @a, @name, @platform, @hash, @now, @now, @expires)",
            ("@d", deviceId),
            ("@a", accountId),
            ("@name", deviceName),
            ("@platform", DbText.Of(platform)),
            ("@hash", Tokens.Sha256Hex(token)),
            ("@now", DbTime.ToDb(now)),
            ("@expires", DbTime.ToDb(expiresAt)));
        return (token, expiresAt, deviceId);
    }

    /// <summary>Maps bearers to (account, device). The current token matches, and so does the previous one while <c>previous_valid_until</c> is in the future. Unknown, expired and replaced tokens are all denied the same way.</summary>
    public SessionAuth Authenticate(string? bearer)
    {
        // A null or unprefixed bearer is denied before any hashing or database access, with the
        // same answer as an unknown token.
        if (bearer is null || !bearer.StartsWith(TokenPrefix, StringComparison.Ordinal))
            return SessionAuth.Denied;
        var hash = Tokens.Sha256Hex(bearer);
        var now = _time.GetUtcNow();
        return _database.Run(db =>
        {
            // Lookup by the current token comes first; the previous-token branch runs only when no
            // row holds this hash as current.
            var row = Find(db, "token_hash = @h", hash);
            if (row is not null)
            {
                if (row.ExpiresAt <= now)
                {
                    // Same answer as an unknown token, and the expired row is swept while it is in hand.
                    db.Exec("DELETE FROM sessions WHERE device_id = @d", ("@d", row.DeviceId));
                    return SessionAuth.Denied;
                }
                // Once the new token is in use, the previous one stops being honored.
                if (row.HasPrevious)
                    db.Exec("UPDATE sessions SET previous_hash = NULL, previous_valid_until = NULL WHERE device_id = @d", ("@d", row.DeviceId));
            }
            else
            {
                row = Find(db, "previous_hash = @h", hash);
                // A previous token needs a live session and a grace deadline still in the future;
                // a cleared deadline (null) counts as expired.
                if (row is null || row.ExpiresAt <= now || row.PreviousValidUntil is not { } until || until <= now)
                    return SessionAuth.Denied;
            }

            // With a 60-second interval, requests at 0 s, 20 s and 59 s write last_seen_at once;
            // the next write happens at 60 s or later.
            if (now - row.LastSeenAt >= TouchInterval)
                db.Exec("UPDATE sessions SET last_seen_at = @now WHERE device_id = @d", ("@now", DbTime.ToDb(now)), ("@d", row.DeviceId));
            // Blocking is checked after the token is accepted, so a blocked account still gets its
            // own state instead of looking unauthorized.
            return AccountService.IsBlocked(db, row.AccountId)
                ? new SessionAuth(SessionState.Blocked, row.AccountId, row.DeviceId)
                : new SessionAuth(SessionState.Ok, row.AccountId, row.DeviceId);
        });
    }

    /// <summary>Rotates the device's token and extends the session. The presented token keeps working for <see cref="PreviousTokenGrace"/> through <c>previous_hash</c>, so a device that misses the answer is not stranded with an invalid token. Returns <c>null</c> when the device has no session.</summary>
    public SessionRefreshResponse? Refresh(string deviceId, string presentedToken)
    {
        var now = _time.GetUtcNow();
        // The new token is generated before the update, so the raw value returned is the one whose
        // hash was stored.
        var replacement = TokenPrefix + Tokens.NewToken();
        var expiresAt = now + Lifetime;
        // Any presented token is recorded as previous without being compared to the stored hash;
        // the caller decides which device is being refreshed.
        var rows = _database.Run(db => db.Exec(
            "UPDATE sessions SET token_hash = @new, previous_hash = @old, previous_valid_until = @until, expires_at = @expires, last_seen_at = @now WHERE device_id = @d",
            ("@new", Tokens.Sha256Hex(replacement)),
            ("@old", Tokens.Sha256Hex(presentedToken)),
            ("@until", DbTime.ToDb(now + PreviousTokenGrace)),
            ("@expires", DbTime.ToDb(expiresAt)),
            ("@now", DbTime.ToDb(now)),
            ("@d", deviceId)));
        // Zero rows means the device has no session; device_id is treated as unique, so more than
        // one row is not expected.
        return rows == 1 ? new SessionRefreshResponse(replacement, expiresAt) : null;
    }

    /// <summary>Ends exactly this device's session.</summary>
    public void Logout(string deviceId)
    {
        _database.Run(db => db.Exec("DELETE FROM sessions WHERE device_id = @d", ("@d", deviceId)));
    }

    // ---- devices ----

    /// <summary>An account's live sessions, oldest login first; the caller's own device is flagged.</summary>
    public IReadOnlyList<AccountDeviceInfo> Devices(string accountId, string? currentDeviceId)
    {
        var now = _time.GetUtcNow();
        // Expired rows are filtered here instead of deleted, so they stay hidden until login or
        // authentication sweeps them.
        return _database.Run(db => db.Query(
            "SELECT device_id, device_name, platform, created_at, last_seen_at FROM sessions WHERE account_id = @a AND expires_at > @now ORDER BY created_at, device_id",
            r => new AccountDeviceInfo(r.GetString(0), r.GetString(1), DbText.Platform(r.GetString(2)), DbTime.Instant(r, 3), DbTime.Instant(r, 4), r.GetString(0) == currentDeviceId),
            ("@a", accountId),
            ("@now", DbTime.ToDb(now))));
    }

    /// <summary>Signs out one device of the account. Returns <c>false</c> when no such device belongs to the account.</summary>
    public bool Revoke(string accountId, string deviceId)
    {
        // Matching on both columns keeps one account from signing out another account's device; an
        // unknown id returns false.
        return _database.Run(db => db.Exec(
            "DELETE FROM sessions WHERE device_id = @d AND account_id = @a",
            ("@d", deviceId),
            ("@a", accountId)) == 1);
    }

    private sealed record SessionRow(
        string DeviceId,
        string AccountId,
        string TokenHash,
        DateTimeOffset LastSeenAt,
        DateTimeOffset ExpiresAt,
        bool HasPrevious,
        DateTimeOffset? PreviousValidUntil);

    private static SessionRow? Find(Db db, string condition, string hash) =>
        db.Single(
            "SELECT device_id, account_id, token_hash, last_seen_at, expires_at, previous_hash IS NOT NULL, previous_valid_until FROM sessions WHERE " + condition,
            r => new SessionRow(
                r.GetString(0), r.GetString(1), r.GetString(2),
                DbTime.Instant(r, 3), DbTime.Instant(r, 4),
                r.GetInt64(5) != 0,
                DbTime.NullableLong(r, 6) is { } untilMillis ? DbTime.FromDb(untilMillis) : null),
            ("@h", hash));
}
