using System.Security.Cryptography;
using Diktiergeraet.Contracts;
using Microsoft.Data.Sqlite;

namespace Diktiergeraet.Service.Accounts;

/// <summary>
/// Invite codes. Every account can hand out <see cref="NewCodesPerDay"/> new codes of its own per day;
/// the admin can create and revoke any code.
/// </summary>
internal sealed class InviteService
{
    private readonly AccountDatabase _database;
    private readonly ServiceSettings _settings;
    private readonly RuntimeSettings _runtime;
    private readonly TimeProvider _time;

    /// <summary>
    /// Same text as the Unavailable answer below.
    /// </summary>
    public const string ComingSoon = "Demnächst verfügbar";

    /// <summary>The answer while invites are not offered.</summary>
    private static readonly InviteInfo Unavailable =
        new(false, null, null, null, null, ComingSoon);

    /// <summary>A user may create this many new codes per 24 hours (the current one doesn't count).</summary>
    public const int NewCodesPerDay = 3;

    /// <summary>No look-alike characters (0/O, 1/I) — the code has to be typeable from a screen.</summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>One page of the admin invite list — no pagination.</summary>
    private const int ListLimit = 5_000;

    public InviteService(AccountDatabase database, ServiceSettings settings,
        RuntimeSettings runtime, TimeProvider time)
    {
        _database = database;
        _settings = settings;
        _runtime = runtime;
        _time = time;
    }

    /// <summary>Invites exist if switched on, an invite URL is configured, and registration is not
    /// closed.</summary>
    public bool IsAvailable =>
        _settings.InvitesEnabled && _settings.InviteUrl.Length > 0 && _runtime.Registration != RegistrationMode.Closed;

    /// <summary>In open mode there are no codes: the share link is the plain invite URL.</summary>
    private InviteInfo? OpenShare => _runtime.Registration != RegistrationMode.Open
        ? null
        : new InviteInfo(true, _settings.InviteUrl, null, null, null, "");

    /// <summary>Uppercase, trimmed. Codes are stored like this and compared like this.</summary>
    public static string Normalize(string code) => code.Trim().ToUpperInvariant();

    /// <summary>The code you can currently hand out — reused until it runs out or expires; a new one only
    /// while <see cref="NewCodesPerDay"/> haven't been taken yet today. Over the limit: a rate-limit
    /// answer.</summary>
    public (InviteInfo?, ApiFailure?) GetOrCreate(string accountId)
    {
        if (!IsAvailable) return (Unavailable, null);
        // Open registration needs no code, so nothing is looked up or created.
        if (OpenShare is { } open) return (open, null);
        var now = _time.GetUtcNow();
        return _database.Run<(InviteInfo?, ApiFailure?)>(db =>
        {
            // An existing usable code is returned first, so repeated calls don't spend the daily
            // allowance.
            if (Active(db, accountId, now) is { } current) return (current, null);
            // Rolling window: codes created in the last 24 hours, not since midnight.
            var today = db.Scalar<long>("SELECT COUNT(*) FROM invites WHERE owner_account_id = @a AND created_at > @since",
                ("@a", accountId), ("@since", DbTime.ToDb(now - TimeSpan.FromDays(1))));
            if (today >= NewCodesPerDay)
                return (null, ApiFailure.RateLimited(3600, "Zu viele Anfragen. Bitte kurz warten."));
            var code = Insert(db, accountId, _settings.InviteMaxUses, _settings.InviteDays, now);
            return (ToInfo(code.Code, code.ExpiresAt, code.MaxUses - code.Uses), null);
        });
    }

    /// <summary>Your current code, if you have one — without creating one or counting against the daily
    /// limit.</summary>
    public InviteInfo Current(string accountId)
    {
        if (!IsAvailable) return Unavailable;
        if (OpenShare is { } open) return open;
        var now = _time.GetUtcNow();
        // No current code yields an available answer without a link, not the unavailable one.
        return _database.Run(db => Active(db, accountId, now)) ?? new InviteInfo(true, null, null, null, null, "");
    }

    /// <summary>Throws away your own valid codes — the next <see cref="GetOrCreate"/> creates a fresh
    /// one.</summary>
    public void Revoke(string accountId) => _database.Run(db =>
    {
        // Only the caller's own codes; already revoked rows are left alone.
        db.Exec("UPDATE invites SET revoked = 1 WHERE owner_account_id = @a AND revoked = 0", ("@a", accountId));
    });

    /// <summary>Used while registering. A code with an owner needs invites switched on and an owner that
    /// isn't blocked; a code without owner counts as long as it is valid.</summary>
    internal static bool IsUsable(Db db, string code, DateTimeOffset now, ServiceSettings settings)
    {
        // Over-long or empty input is refused before touching the database.
        if (code.Length > 32 || code.Length == 0) return false;
        // LEFT JOIN keeps codes without an owner; COALESCE reads a missing account row as not
        // blocked.
        var info = db.Single("SELECT i.owner_account_id, COALESCE(a.blocked, 0) FROM invites i " +
                "LEFT JOIN accounts a ON a.id = i.owner_account_id " +
                "WHERE i.code = @c AND i.revoked = 0 AND i.expires_at > @now AND i.uses < i.max_uses",
            r => new object?[] { DbTime.NullableString(r, 0), r.GetInt64(1) != 0 },
            ("@c", code), ("@now", DbTime.ToDb(now)));
        if (info is null) return false;
        // Owned codes also depend on the invite switch and the owner's state; owner-less admin
        // codes don't.
        if (info[0] is not null) return settings.InvitesEnabled && info[1] is false;
        return true;
    }

    internal static void CountUse(Db db, string code, DateTimeOffset now, ServiceSettings settings)
    {
        // Re-checks validity so a revoked, expired or used-up code is not counted again.
        if (IsUsable(db, code, now, settings))
            db.Exec("UPDATE invites SET uses = uses + 1 WHERE code = @c", ("@c", code));
    }

    /// <summary>All invite codes, newest first.</summary>
    public IReadOnlyList<AdminInvite> List() => _database.Run(db =>
        db.Query("SELECT code, owner_account_id, created_at, expires_at, max_uses, uses, revoked FROM invites " +
                 $"ORDER BY created_at DESC, code LIMIT {ListLimit}", ReadAdminInvite));

    /// <summary>Makes a code without owner; no daily limit applies.</summary>
    public (AdminInvite? Invite, ApiFailure? Failure) Create(AdminInviteRequest request)
    {
        if (request.MaxUses is < 1 or > 1000 || request.ValidDays is < 1 or > 365)
            return (null, ApiFailure.Invalid("max_uses muss zwischen 1 und 1000 liegen, valid_days zwischen 1 und 365."));
        var now = _time.GetUtcNow();
        return (_database.Run(db => Insert(db, null, request.MaxUses, request.ValidDays, now)), null);
    }

    /// <summary>Revokes any code.</summary>
    public bool RevokeCode(string code) => _database.Run(db =>
        db.Exec("UPDATE invites SET revoked = 1 WHERE code = @c", ("@c", Normalize(code))) == 1);

    /// <summary>The account's current code: not revoked, not expired, room for another use — or null.</summary>
    private InviteInfo? Active(Db db, string accountId, DateTimeOffset now) => db.Single(
        "SELECT code, expires_at, max_uses - uses FROM invites WHERE owner_account_id = @a " +
        "AND revoked = 0 AND expires_at > @now AND uses < max_uses ORDER BY created_at DESC LIMIT 1",
        r => ToInfo(r.GetString(0), DbTime.Instant(r, 1), r.GetInt32(2)),
        ("@a", accountId), ("@now", DbTime.ToDb(now)));

    /// <summary>The share link carries the code as a query parameter.</summary>
    private InviteInfo ToInfo(string code, DateTimeOffset expiresAt, int remainingUses)
    {
        // Appends to an existing query string instead of starting a second one. The code needs no
        // escaping: its characters are all URL-safe.
        var separator = _settings.InviteUrl.Contains('?') ? '&' : '?';
        return new InviteInfo(true, $"{_settings.InviteUrl}{separator}code={code}", code, expiresAt, remainingUses, "");
    }

    private static AdminInvite Insert(Db db, string? ownerAccountId, int maxUses, int validDays, DateTimeOffset now)
    {
        string code;
        // Draws again on collision, so an inserted code is always unique among stored codes.
        do code = NewCode();
        while (db.Scalar<string?>("SELECT code FROM invites WHERE code = @c", ("@c", code)) is not null);
        var expires = now + TimeSpan.FromDays(validDays);
        db.Exec("INSERT INTO invites (code, owner_account_id, created_at, expires_at, max_uses) " +
                "VALUES (@c, @owner, @now, @expires, @max)",
            ("@c", code), ("@owner", ownerAccountId), ("@now", DbTime.ToDb(now)),
            ("@expires", DbTime.ToDb(expires)), ("@max", maxUses));
        // Uses start at 0; the row's default supplies the same value in the database.
        return new AdminInvite(code, ownerAccountId, now, expires, maxUses, 0, false);
    }

    private static string NewCode()
    {
        Span<char> chars = stackalloc char[9];
        // Format XXXX-XXXX: position 4 is the dash, the other 8 are random, 32^8 combinations.
        for (var i = 0; i < chars.Length; i++)
            chars[i] = i == 4 ? '-' : Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return new string(chars);
    }

    private static AdminInvite ReadAdminInvite(SqliteDataReader r) => new(r.GetString(0),
        DbTime.NullableString(r, 1), DbTime.Instant(r, 2), DbTime.Instant(r, 3), r.GetInt32(4), r.GetInt32(5),
        r.GetInt64(6) != 0);
}
