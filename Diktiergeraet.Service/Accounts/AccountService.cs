/*
 * Runs sign-in by emailed six-digit code, plus account reads, edits, e-mail change and deletion,
 * over an SQLite-backed account store. Register, Login and StartEmailChange first check the
 * in-memory request limiter, then write a challenge row holding only a hash of the code, and send
 * the code in the background. Verify and ConfirmEmailChange consume that row once, counting wrong
 * guesses, and then create or sign in the account or switch its address. Each database step runs
 * inside a single `_db.Run` callback, while limiter counters live outside the database and are
 * charged before or between those steps.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using Diktiergeraet.Contracts;
using Diktiergeraet.Service.Security;
using Microsoft.Data.Sqlite;

namespace Diktiergeraet.Service.Accounts;

/// <summary>
/// Anmeldung per Code, Konten, Einwilligungen und Zweckangabe.
/// </summary>
internal sealed class AccountService
{
    /// <summary>Ablauf einer Anmeldung per Code.</summary>
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Window lengths handed to the limiter; the same span must be given to both `TryAcquire` and
    /// `SecondsUntilReset` so the wait reported matches the counter that refused.
    /// </summary>
    private static readonly TimeSpan Hour = TimeSpan.FromHours(1);
    private static readonly TimeSpan Day = TimeSpan.FromDays(1);
    private static readonly TimeSpan TenMinutes = TimeSpan.FromMinutes(10);

    /// <summary>Fehlversuche je Code, danach gilt er nicht mehr.</summary>
    public const int MaxCodeAttempts = 5;

    /// <summary>Wartezeit, bevor ein neuer Code angestoßen werden kann.</summary>
    public const int ResendAfterSeconds = 60;

    /// <summary>Codes je E-Mail-Adresse pro Stunde und pro Tag.</summary>
    public const int CodesPerAddressAndHour = 5, CodesPerAddressAndDay = 10;

    /// <summary>
    /// Obergrenze für Anmeldeversuche je Netz und Stunde, getrennt von den Mailgrenzen. Sie greift auch,
    /// wenn keine Mail verschickt wird.
    /// </summary>
    public const int EntriesPerNetworkAddressAndHour = 10;

    /// <summary>Dieselbe Grenze je Tag.</summary>
    public const int EntriesPerNetworkAddressAndDay = 30;

    /// <summary>
    /// Codeeingaben je Client-Adresse in zehn Minuten. Großzügig genug für Tippfehler, knapp genug,
    /// um das Durchprobieren von Codes zu verhindern.
    /// </summary>
    public const int CodeInputsPerNetworkAddress = 20;

    /// <summary>
    /// Values stored in `challenges.kind`; `Consume` filters on them so a login or registration
    /// code can never confirm an e-mail change and vice versa.
    /// </summary>
    private const string KindRegister = "register";
    private const string KindLogin = "login";
    private const string KindEmail = "email";

    /// <summary>
    /// All collaborators are injected, and the service itself holds no per-request state, so
    /// concurrent calls share only the database and the limiter counters.
    /// </summary>
    private readonly AccountDatabase _db;
    private readonly ServiceSettings _settings;
    private readonly RuntimeSettings _runtime;
    private readonly StarterGrants _grants;
    private readonly TimeProvider _clock;
    private readonly IMailer _mail;
    private readonly RequestLimiter _limiter;
    private readonly ILogger _logger;

    public AccountService(AccountDatabase database, ServiceSettings settings, RuntimeSettings runtime, StarterGrants grants, TimeProvider time, IMailer mailer, RequestLimiter limiter, ILoggerFactory loggers)
    {
        _db = database;
        _settings = settings;
        _runtime = runtime;
        _grants = grants;
        _clock = time;
        _mail = mailer;
        _limiter = limiter;
        // The logger category is a fixed string rather than the type name, so log filters must use
        // this exact text.
        _logger = loggers.CreateLogger("Diktiergeraet.Accounts");
    }

    // ----- Anmeldung per Code -------------------------------------------------

    public (ChallengeResponse? Result, ApiFailure? Failure) Register(RegisterRequest request, string clientAddress)
    {
        // Fields are trimmed before validation, so leading or trailing blanks neither count toward
        // the length limits nor reach storage.
        var name = request.Name.Trim();
        var email = NormalizeEmail(request.Email);
        var deviceName = request.DeviceName.Trim();
        // The invite is normalized before the length check; an absent invite ends up as an empty
        // string, which `CheckRegistration` treats as "no invite".
        var invite = InviteService.Normalize(request.InviteCode);

        // Any single bad field gives the same generic message, so the response does not reveal
        // which field failed.
        if (!IsPlainText(name, 80) || email is null || !IsPlainText(deviceName, 60) || invite.Length > 32)
            return (null, ApiFailure.Invalid("Bitte prüfe Name und E-Mail-Adresse."));

        // Limits are keyed by network rather than by the raw address, so several clients sharing
        // one network share these counters.
        var network = NetworkKey.Of(clientAddress);

        // Entry and per-address mail counters are charged here, before the database is touched, so
        // even requests that later fail on account rules use up the caller's quota.
        var throttled = CheckEntryLimits(network, email);
        if (throttled is not null) return (null, throttled);

        var now = _clock.GetUtcNow();
        // The callback returns either a challenge with its plain code or a failure; the code
        // leaves the callback only to be mailed after the database work is done.
        var (fresh, pendingMail, mailBlocked) = _db.Run<(ChallengeResponse? Result, string Mail, ApiFailure? Failure)>(db =>
        {
            // Old challenges are cleared on each entry so the table does not grow from abandoned
            // codes.
            PurgeChallenges(db, now);

            // Eine bekannte Adresse zweigt hier ab, bevor die Obergrenzen greifen, die nur Neuanmeldungen treffen.
            var existing = db.Scalar<string>("SELECT id FROM accounts WHERE email = @e", ("@e", email));
            if (existing is not null)
            {
                // A registration for a known address becomes a login: only the global mail budget
                // is charged, and none of the new-account rules apply.
                var blocked = CountMail();
                if (blocked is not null) return (null, "", blocked);
                // The login challenge carries no name, usage, marketing or invite data, so Verify
                // takes the existing account path for it.
                var login = CreateChallenge(db, KindLogin, existing, email, request.Platform, deviceName, now, null, null, false, null);
                return (login.Result, login.Mail, null);
            }

            // Eine Challenge ohne Mail ist nutzlos; sie erst gar nicht auszulösen erspart überflüssige Codes.
            var limited = CheckNewAccount(db, email, invite, network, now, false)
                ?? CountMail();
            // `CheckNewAccount` runs with count false, so it only peeks at the per-network
            // new-account counter; the counter is charged at Verify, when the account is really
            // created.
            if (limited is not null) return (null, "", limited);

            // Name, usage, marketing choice and invite are parked on the challenge row, because
            // the account row is only written once the code is confirmed.
            var created = CreateChallenge(db, KindRegister, null, email, request.Platform, deviceName, now,
                name, request.Usage, request.MarketingOptIn, invite);
            return (created.Result, created.Mail, null);
        });

        // Delivery is started without awaiting, so the response does not wait on the mail server;
        // a failed send is only logged inside `DeliverAsync`.
        if (fresh is not null)
            _ = DeliverAsync(email, pendingMail);
        // At most one of the two values is non-null, because the callback returns either a
        // challenge or a failure.
        return (fresh, mailBlocked);
    }


    public (ChallengeResponse? Result, ApiFailure? Failure) Login(LoginRequest request, string clientAddress)
    {
        var email = NormalizeEmail(request.Email);
        var deviceName = request.DeviceName.Trim();
        if (email is null || !IsPlainText(deviceName, 60))
            return (null, ApiFailure.Invalid("Bitte prüfe die E-Mail-Adresse."));

        // Für unbekannte Adressen läuft absichtlich derselbe Ablauf wie für bekannte, nur ohne Mail,
        // damit das Eintippen keine fremden Konten verrät. Die Obergrenze auf den Einstieg gilt auch
        // für diese Adressen.
        var throttled = CheckEntryLimits(NetworkKey.Of(clientAddress), email);
        if (throttled is not null) return (null, throttled);

        var now = _clock.GetUtcNow();
        // The nullable tuple distinguishes three outcomes: a real challenge, a mail-budget
        // failure, or null for an unknown address.
        var (challenge, mailBlocked) = _db.Run<((ChallengeResponse Result, string Mail)?, ApiFailure?)>(db =>
        {
            PurgeChallenges(db, now);

            var existing = db.Scalar<string>("SELECT id FROM accounts WHERE email = @e", ("@e", email));
            // Unknown addresses return here without writing a row or charging the global mail
            // budget, but the entry limits above were already charged.
            if (existing is null) return (null, null);

            var blocked = CountMail();
            return blocked is not null ? (null, blocked) : (CreateChallenge(db, KindLogin, existing, email, request.Platform, deviceName, now), null);
        });

        if (mailBlocked is not null)
            return (null, mailBlocked);

        // For an unknown address a fresh id and an expiry are returned in the same shape as a real
        // challenge; no row exists for that id, so Verify with it fails exactly like a wrong code.
        if (challenge is null)
            return (new ChallengeResponse(Ids.New("c_"), now + CodeLifetime, ResendAfterSeconds), null);
        _ = DeliverAsync(email, challenge.Value.Mail);
        return (challenge.Value.Result, null);
    }

    public (VerifyResponse? Result, ApiFailure? Failure) Verify(VerifyRequest request, string clientAddress)
    {
        // Code guesses are counted per raw client address across all challenges, on top of the
        // per-challenge attempt limit in `Consume`.
        var throttled = CheckCodeInputLimit(clientAddress);
        if (throttled is not null) return (null, throttled);

        var now = _clock.GetUtcNow();
        return _db.Run<(VerifyResponse?, ApiFailure?)>(db =>
        {
            // Only register and login challenges are accepted; a matching code marks the row
            // consumed, so a second Verify with the same code fails.
            var challenge = Consume(db, request, now, row => row.Kind is KindRegister or KindLogin);
            if (challenge is null) return (null, ApiFailure.CodeInvalid);

            // A register challenge is resolved by e-mail, so if an account for that address
            // appeared after the code was requested, this call signs into that account instead of
            // creating a second one.
            var accountId = challenge.Kind == KindLogin
                ? challenge.AccountId
                : db.Scalar<string>("SELECT id FROM accounts WHERE email = @e", ("@e", challenge.Email));

            // Das Konto entsteht erst, wenn der Code aus der Mail bestätigt ist; die Obergrenzen werden dabei gezählt.
            if (accountId is null && challenge.Kind == KindRegister)
            {
                // The stored invite code is passed on; a missing one becomes empty. In Invite
                // mode an empty code gives INVITE_REQUIRED.
                var invite = challenge.InviteCode ?? "";
                // Now the new-account rules are checked again with count true, which charges the
                // per-network counter; settings or invite state may have changed since Register.
                var blocked = CheckNewAccount(db, challenge.Email, invite, NetworkKey.Of(clientAddress), now, count: true);
                if (blocked is not null) return (null, blocked);

                // The invite use is recorded before the account insert, within the same database
                // callback.
                InviteService.CountUse(db, invite, now, _settings);
                _grants.Purge(db, now);
                // `Claim` decides per e-mail whether the starter credit is still available, so an
                // address that deletes and re-registers does not automatically get it again. For
                // example, 30 free minutes become 1800 granted seconds.
                var firstHere = _grants.Claim(db, challenge.Email, now);
                var starter = firstHere ? _runtime.FreeMinutes * 60L : 0;

                accountId = Ids.New("a_");
                // `created_at`, `verified_at` and `quota_updated_at` all get the same instant;
                // `marketing_granted_at` is only set when the user opted in, and a missing usage
                // is stored as Unknown.
                db.Exec("INSERT INTO accounts (id, email, name, usage, marketing_opt_in, marketing_granted_at, created_at, verified_at, granted_seconds, quota_updated_at) VALUES (@id, @email, @name, @usage, @marketing, @marketingAt, @now, @now, @granted, @now)",
                    ("@id", accountId), ("@email", challenge.Email), ("@name", challenge.Name ?? ""), ("@usage", challenge.Usage ?? DbText.Of(UsageKind.Unknown)),
                    ("@marketing", challenge.MarketingOptIn ? 1 : 0),
                    ("@marketingAt", challenge.MarketingOptIn ? (long?)DbTime.ToDb(now) : null),
                    ("@now", DbTime.ToDb(now)), ("@granted", starter));
                // Only the account id and whether credit was granted are logged, never the address
                // or the code.
                _logger.LogInformation("Konto angelegt: {AccountId}, Startguthaben: {Starter}", accountId, firstHere ? "ja" : "schon vergeben");
            }

            // A login challenge whose account has since been deleted ends here with the same
            // code-invalid failure as a wrong code.
            var account = accountId is null ? null : Read(db, accountId);
            if (account is null) return (null, ApiFailure.CodeInvalid);
            // Blocking is checked after the code is consumed, so a blocked account's code is still
            // used up.
            if (IsBlocked(db, account.AccountId)) return (null, ApiFailure.Blocked);

            // The session takes its device name and platform from the challenge row, not from the
            // verify request.
            var (sessionId, expiresAt, sessionToken) = SessionService.Create(db, account.AccountId, challenge.DeviceName, DbText.Platform(challenge.Platform), now);
            return (new VerifyResponse(sessionId, expiresAt, sessionToken, account), null);
        });
    }

    // ----- Konto --------------------------------------------------------------

    public AccountInfo? Get(string accountId) => _db.Run(db => Read(db, accountId));

    public (AccountInfo? Result, ApiFailure? Failure) Patch(string accountId, AccountPatchRequest request)
    {
        // A null name means "leave unchanged"; a given name must pass the same 1 to 80 character,
        // no-control-character check as at registration.
        var name = request.Name?.Trim();
        if (name is not null && !IsPlainText(name, 80))
            return (null, ApiFailure.Invalid("Der Name muss 1 bis 80 Zeichen lang sein."));
        var now = _clock.GetUtcNow();
        return _db.Run<(AccountInfo?, ApiFailure?)>(db =>
        {
            // Each field is updated separately and only when present, so a patch with no fields
            // simply reads the account back.
            if (name is not null)
                db.Exec("UPDATE accounts SET name = @v WHERE id = @id", ("@v", name), ("@id", accountId));

            if (request.Usage is { } usage)
                db.Exec("UPDATE accounts SET usage = @v WHERE id = @id", ("@v", DbText.Of(usage)), ("@id", accountId));

            if (request.MarketingOptIn is { } marketing)
                SetMarketing(db, accountId, marketing, now);

            var account = Read(db, accountId);
            // A missing account is reported as unauthorized, since the id comes from the caller's
            // session.
            return account is null ? (null, ApiFailure.Unauthorized) : (account, null);
        });
    }

    /// <summary>Der Stand der Marketing-Einwilligung.</summary>
    public MarketingConsent GetMarketingConsent(string accountId)
        => _db.Run(db => ReadMarketing(db, accountId));

    /// <summary>
    /// Setzt die Einwilligung. Wird sie erneut erteilt, bleibt der Zeitpunkt der Erteilung stehen;
    /// gleiches gilt für den Widerruf.
    /// </summary>
    public MarketingConsent SetMarketingConsent(string accountId, bool granted)
    {
        // The consent change and the read-back run in one database callback, so the returned state
        // reflects this change.
        var now = _clock.GetUtcNow();
        return _db.Run(db =>
        {
            SetMarketing(db, accountId, granted, now);
            return ReadMarketing(db, accountId);
        });
    }

    public UsageDeclaration GetUsage(string accountId)
        => _db.Run(db => ReadUsage(db, accountId));

    /// <summary>Löscht die Zweckangabe.</summary>
    public UsageDeclaration ClearUsage(string accountId)
    {
        return _db.Run(db =>
        {
            // The empty string is what `DbText.UsageOrNull` reads back as no declaration.
            db.Exec("UPDATE accounts SET usage = '' WHERE id = @id", ("@id", accountId));
            return ReadUsage(db, accountId);
        });
    }

    /// <summary>
    /// The extra conditions on `marketing_opt_in` make repeated calls no-ops: granting twice keeps
    /// the first grant time, revoking twice keeps the first revoke time.
    /// </summary>
    private static void SetMarketing(Db db, string accountId, bool granted, DateTimeOffset now)
    {
        if (granted)
        {
            // A renewed grant after a revoke overwrites `marketing_granted_at` but leaves
            // `marketing_revoked_at` in place, so both timestamps can be set at once.
            db.Exec("UPDATE accounts SET marketing_opt_in = 1, marketing_granted_at = @now WHERE id = @id AND marketing_opt_in = 0",
                ("@now", DbTime.ToDb(now)), ("@id", accountId));
        }
        else
        {
            db.Exec("UPDATE accounts SET marketing_opt_in = 0, marketing_revoked_at = @now WHERE id = @id AND marketing_opt_in <> 0",
                ("@now", DbTime.ToDb(now)), ("@id", accountId));
        }
    }

    /// <summary>
    /// The result is null-forgiven, so callers must pass the id of an existing account.
    /// </summary>
    private static MarketingConsent ReadMarketing(Db db, string accountId) => db.Single(
        "SELECT marketing_opt_in, marketing_granted_at, marketing_revoked_at FROM accounts WHERE id = @id", r => new MarketingConsent(
            r.GetInt64(0) != 0,
            DbTime.NullableLong(r, 1) is { } granted ? DbTime.FromDb(granted) : null,
            DbTime.NullableLong(r, 2) is { } revoked ? DbTime.FromDb(revoked) : null),
        ("@id", accountId))!;

    /// <summary>
    /// Reads the stored text and turns an empty value into a null usage.
    /// </summary>
    private static UsageDeclaration ReadUsage(Db db, string accountId) => db.Single(
        "SELECT usage FROM accounts WHERE id = @id", r => new UsageDeclaration(DbText.UsageOrNull(r.GetString(0))), ("@id", accountId))!;

    /// <summary>E-Mail-Änderung: nur mit einem Code, der an die NEUE Adresse gesendet wurde.</summary>
    public (ChallengeResponse? Result, ApiFailure? Failure) StartEmailChange(string accountId, EmailChangeRequest request)
    {
        // The new address is normalized exactly like a sign-in address, so the uniqueness check at
        // confirmation compares like with like.
        var email = NormalizeEmail(request.Email);
        if (email is null)
            return (null, ApiFailure.Invalid("Bitte prüfe die E-Mail-Adresse."));

        // Eigene Obergrenze je Konto, damit Änderungswünsche nicht beliebig viele Codes auslösen.
        if (!_limiter.TryAcquire("mailchange:" + accountId, 5, Hour))
            return (null, ApiFailure.RateLimited(_limiter.SecondsUntilReset(Hour), "Zu viele Anfragen. Bitte kurz warten."));

        // Dieselben Mailgrenzen wie bei der Anmeldung.
        var pressure = CheckMailLimits(email);
        // The per-address counters are charged against the new address, so change requests and
        // sign-ins to that address share one budget.
        if (pressure is not null) return (null, pressure);

        // The global mail budget is charged only after all per-caller checks pass.
        var limited = CountMail();
        if (limited is not null) return (null, limited);

        var now = _clock.GetUtcNow();
        var created = _db.Run(db =>
        {
            PurgeChallenges(db, now);
            // The challenge stores the current account id and the new address; no platform or
            // device name is needed because no session is created.
            return CreateChallenge(db, KindEmail, accountId, email, null, "", now);
        });
        _ = DeliverAsync(email, created.Mail);
        return (created.Result, null);
    }

    /// <summary>
    /// Whether the new address is already taken is checked here, when the code is redeemed, not
    /// when it was requested.
    /// </summary>
    public (AccountInfo? Result, ApiFailure? Failure) ConfirmEmailChange(string accountId, VerifyRequest request, string clientAddress)
    {
        var throttled = CheckCodeInputLimit(clientAddress);
        if (throttled is not null) return (null, throttled);

        var now = _clock.GetUtcNow();
        return _db.Run<(AccountInfo?, ApiFailure?)>(db =>
        {
            // Only an e-mail challenge created for this same account is accepted, so a code issued
            // to one account cannot change another's address.
            var challenge = Consume(db, request, now, row => row.Kind == KindEmail && row.AccountId == accountId);
            if (challenge is null) return (null, ApiFailure.CodeInvalid);

            // Zwei gleichzeitige Änderungen auf dieselbe Adresse: die erste gewinnt, die zweite bekommt
            // die vertraute Meldung statt eines Serverfehlers.
            if (db.Scalar<string>("SELECT id FROM accounts WHERE email = @e AND id <> @id", ("@e", challenge.Email), ("@id", accountId)) is not null)
                return (null, new ApiFailure(StatusCodes.Status409Conflict, "EMAIL_IN_USE", "Diese E-Mail-Adresse wird schon verwendet."));

            // The address is written directly; existing sessions are left as they are.
            db.Exec("UPDATE accounts SET email = @e WHERE id = @id", ("@e", challenge.Email), ("@id", accountId));
            var account = Read(db, accountId);
            return account is null ? (null, ApiFailure.Unauthorized) : (account, null);
        });
    }

    /// <summary>
    /// Verbraucherrecht: Konto löschen. Sitzungen, Einladungen, Aufträge und Challenges verschwinden;
    /// die Startgutschrift wird freigegeben.
    /// </summary>
    public ApiFailure? Delete(string accountId, DeleteAccountRequest request)
    {
        var confirm = NormalizeEmail(request.ConfirmEmail);
        var now = _clock.GetUtcNow();
        return _db.Run(db =>
        {
            var account = Read(db, accountId);
            if (account is null) return ApiFailure.Unauthorized;
            // Comparison is exact ordinal string equality on the two normalized forms.
            if (confirm != account.Email) return ApiFailure.Invalid("Zur Bestätigung bitte die E-Mail-Adresse des Kontos angeben.");

            // Dependent rows are removed before the account row itself.
            db.Exec("DELETE FROM sessions WHERE account_id = @id", ("@id", accountId));
            db.Exec("DELETE FROM invites WHERE owner_account_id = @id", ("@id", accountId));
            db.Exec("DELETE FROM jobs WHERE account_id = @id", ("@id", accountId));
            // Matching by e-mail as well also removes pending register challenges, which have no
            // account id yet.
            db.Exec("DELETE FROM challenges WHERE account_id = @id OR email = @e", ("@id", accountId), ("@e", account.Email));
            // Releasing the starter grant before the account row is deleted lets the grant store
            // still see the account id and address together.
            _grants.Release(db, accountId, account.Email, now);
            db.Exec("DELETE FROM accounts WHERE id = @id", ("@id", accountId));
            _logger.LogInformation("Konto gelöscht: {AccountId}", accountId);
            return null;
        });
    }

    /// <summary>
    /// Only committed jobs count; days with no such job are absent from the list rather than
    /// reported as zero.
    /// </summary>
    public IReadOnlyList<UsageDay> UsageByDay(string accountId)
    {
        return _db.Run(db => db.Query(
            "SELECT day, COUNT(*), SUM(seconds) FROM jobs WHERE account_id = @id AND state = 'COMMITTED' GROUP BY day ORDER BY day",
            r => new UsageDay(r.GetString(0), r.GetInt32(1), r.GetInt64(2)), ("@id", accountId)));
    }

    /// <summary>
    /// Quota is computed on read rather than stored: left is granted minus used, floored at zero.
    /// For example, 1800 granted and 2000 used give 0 left and the exhausted flag true.
    /// </summary>
    internal static AccountInfo? Read(Db db, string accountId) => db.Single(
        "SELECT id, name, email, usage, marketing_opt_in, created_at, granted_seconds, used_seconds, warned_minutes, quota_updated_at FROM accounts WHERE id = @id", r =>
        {
            var granted = r.GetInt64(6);
            var used = r.GetInt64(7);
            var left = Math.Max(0, granted - used);
            // Jedes Konto läuft derzeit im Tarif FREE.
            const string plan = "FREE";
            // The two nulls and the constant plan mean no renewal or limit data is reported for
            // any account here.
            var quota = new QuotaInfo(plan, granted, used, left, null, null,
                DbTime.NullableLong(r, 8) is { } warned ? (int)warned : null, left <= 0, DbTime.Instant(r, 9));

            return new AccountInfo(r.GetString(0), r.GetString(1), r.GetString(2), DbText.Usage(r.GetString(3)),
                r.GetInt64(4) != 0, false, DbTime.Instant(r, 5), quota);
        }, ("@id", accountId));

    /// <summary>
    /// The `blocked` column is read as an integer; any non-zero value counts as blocked.
    /// </summary>
    internal static bool IsBlocked(Db db, string accountId) =>
        db.Scalar<long>("SELECT blocked FROM accounts WHERE id = @id", ("@id", accountId)) != 0;

    // ----- Helfer -------------------------------------------------------------

    /// <summary>
    /// Prüft die Form und normalisiert die Adresse, ohne eine DNS-Anfrage auszulösen, damit zwei
    /// Schreibweisen derselben Adresse nicht zweimal auftauchen.
    /// </summary>
    internal static string? NormalizeEmail(string value)
    {
        var address = value.Trim().ToLowerInvariant();
        int at = address.IndexOf('@');

        // Exactly one '@', not first or last, and overall length 3 to 254. For example, "a@b"
        // passes this line but fails the host check below for lacking a dot.
        if (address.Length is < 3 or > 254 || at <= 0 || at != address.LastIndexOf('@') || at == address.Length - 1)
            return null;

        var host = address[(at + 1)..];
        // The host needs an inner dot and no empty labels, so "a@x..org" and "a@.org" are refused.
        if (!host.Contains('.') || host.StartsWith('.') || host.EndsWith('.') || host.Contains("..", StringComparison.Ordinal))
            return null;

        // Leerraum, Steuerzeichen, Anführungszeichen, Kommentare und Sonderzeichen werden abgewiesen.
        if (address.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c is '"' or '(' or ')' or ',' or ';' or '<' or '>' or '\\'))
            return null;

        // `MailAddress.TryCreate` is the last check and only parses the text; the returned value
        // is the lower-cased text, not a reformatted address.
        return MailAddress.TryCreate(address, out _) ? address : null;
    }

    /// <summary>
    /// The pattern both requires a non-empty value and binds its length for the upper bound;
    /// control characters such as line breaks are rejected.
    /// </summary>
    private static bool IsPlainText(string value, int maxLength)
        => value.Length is > 0 and var length && length <= maxLength && !value.Any(char.IsControl);

    /// <summary>
    /// Die Zähler, die bei einer Anfrage auf einen Code greifen: Anfragen je Netz sowie die Mailgrenzen.
    /// </summary>
    private ApiFailure? CheckEntryLimits(string network, string email)
    {
        // The hourly network counter is charged before the daily one, so a request refused by the
        // hourly limit has not used up a daily slot.
        if (!_limiter.TryAcquire("entry:" + network, EntriesPerNetworkAddressAndHour, Hour))
            return ApiFailure.RateLimited(_limiter.SecondsUntilReset(Hour), "Zu viele Anfragen. Bitte kurz warten.");

        if (!_limiter.TryAcquire("entry-day:" + network, EntriesPerNetworkAddressAndDay, Day))
            return ApiFailure.RateLimited(_limiter.SecondsUntilReset(Day), "Aus deinem Netz kamen heute schon sehr viele Anmeldeversuche. Bitte versuche es morgen noch einmal.");

        // Network limits come first, so a flood from one network is stopped before it spends any
        // per-address quota.
        return CheckMailLimits(email);
    }

    /// <summary>
    /// Nur die Grenzen für den Mailversand, gesamt und je Adresse.
    /// </summary>
    private ApiFailure? CheckMailLimits(string email)
    {
        // Ohne Mailversand oder bei ausgeschöpftem Gesamtkontingent gibt es keinen Code.
        if (!_mail.IsAvailable || _limiter.IsExhausted("mails:hour", _settings.MaxCodeMailsPerHour, Hour)
            || _limiter.IsExhausted("mails:day", _settings.MaxCodeMailsPerDay, Day))
            return ApiFailure.MailUnavailable;

        // Counters are keyed by a hash of the address, so limiter keys do not hold the address in
        // plain text.
        var key = Tokens.Sha256Hex(email);
        if (!_limiter.TryAcquire("codes:" + key, CodesPerAddressAndHour, Hour))
            return ApiFailure.RateLimited(_limiter.SecondsUntilReset(Hour), "Für diese E-Mail-Adresse wurden gerade mehrere Codes angefordert. Bitte warte etwas und versuche es dann noch einmal.");

        if (!_limiter.TryAcquire("codes-day:" + key, CodesPerAddressAndDay, Day))
            return ApiFailure.RateLimited(_limiter.SecondsUntilReset(Day), "Für diese E-Mail-Adresse wurden heute schon viele Codes angefordert. Bitte versuche es morgen noch einmal.");

        return null;
    }

    private ApiFailure? CountMail()
    {
        // Charges one mail against both the hourly and daily global budgets; if the hourly slot is
        // taken but the daily one is full, the hourly slot stays used.
        if (!_limiter.TryAcquire("mails:hour", _settings.MaxCodeMailsPerHour, Hour)
            || !_limiter.TryAcquire("mails:day", _settings.MaxCodeMailsPerDay, Day))
            return ApiFailure.MailUnavailable;
        return null;
    }

    /// <summary>Obergrenzen, die nur eine Neuanmeldung trifft.</summary>
    private ApiFailure? CheckNewAccount(Db db, string email, string invite, string network, DateTimeOffset now, bool count)
    {
        // Blocked domains are checked before the registration mode, so a blocked address sees that
        // failure even when registration is closed.
        if (EmailRules.IsBlocked(email, _settings.BlockedEmailDomains))
            return ApiFailure.EmailNotAccepted;

        var registration = CheckRegistration(db, invite, now);
        if (registration is not null) return registration;

        // "Today" starts at UTC midnight; for example, at 23:30 UTC only accounts created since
        // 00:00 UTC that day count.
        var dayStart = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero);
        var createdToday = db.Scalar<long>("SELECT COUNT(*) FROM accounts WHERE created_at >= @start",
            ("@start", DbTime.ToDb(dayStart)));
        if (createdToday >= _settings.MaxNewAccountsPerDay)
            return ApiFailure.NoMoreAccountsToday;

        var limiterKey = "newaccounts:" + network;
        // With count false the counter is only inspected, with count true it is incremented; both
        // compare against the same per-network daily limit.
        var limiterOk = count
            ? _limiter.TryAcquire(limiterKey, _settings.NewAccountsPerNetworkPerDay, Day)
            : !_limiter.IsExhausted(limiterKey, _settings.NewAccountsPerNetworkPerDay, Day);
        if (!limiterOk)
            return ApiFailure.RateLimited(_limiter.SecondsUntilReset(Day),
                "Aus deinem Netz wurden heute schon mehrere Konten angelegt. Bitte versuche es morgen noch einmal.");
        return null;
    }

    private ApiFailure? CheckCodeInputLimit(string clientAddress)
    {
        if (!_limiter.TryAcquire("codeinput:" + clientAddress, CodeInputsPerNetworkAddress, TenMinutes))
            return ApiFailure.RateLimited(_limiter.SecondsUntilReset(TenMinutes), "Zu viele Anfragen. Bitte kurz warten.");
        return null;
    }

    /// <summary>
    /// Modes other than Invite and Closed fall through to null, meaning open registration; in
    /// Invite mode an empty code is refused before the invite is looked up.
    /// </summary>
    private ApiFailure? CheckRegistration(Db db, string invite, DateTimeOffset now) => _runtime.Registration switch
    {
        RegistrationMode.Invite when invite.Length == 0 =>
            new ApiFailure(StatusCodes.Status403Forbidden, "INVITE_REQUIRED", "Für die Registrierung brauchst du im Moment einen Einladungscode."),
        RegistrationMode.Invite when !InviteService.IsUsable(db, invite, now, _settings) => ApiFailure.InviteInvalid,
        RegistrationMode.Closed => new ApiFailure(StatusCodes.Status403Forbidden, "REGISTRATION_CLOSED", "Im Moment werden keine neuen Konten angelegt."),
        _ => null,
    };

    private static (ChallengeResponse Result, string Mail) CreateChallenge(Db db, string kind, string? accountId, string email, Platform? platform,
        string deviceName, DateTimeOffset now, string? name = null, UsageKind? usage = null, bool marketingOptIn = false, string? inviteCode = null)
    {
        // The challenge id is also the hash salt, so equal codes on two challenges give different
        // hashes.
        var id = Ids.New("c_");
        // Gleichverteilte sechs Ziffern je Mail; gespeichert wird nur der Hash, protokolliert wird der Code nie.
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
        var expires = now + CodeLifetime;

        db.Exec("INSERT INTO challenges (id, kind, account_id, email, name, usage, marketing_opt_in, invite_code, code_hash, platform, device_name, created_at, expires_at) VALUES (@id, @kind, @account, @email, @name, @usage, @marketing, @invite, @hash, @platform, @device, @now, @expires)",
            ("@id", id), ("@kind", kind), ("@account", accountId), ("@email", email), ("@name", name), ("@usage", usage is { } u ? DbText.Of(u) : null), ("@marketing", marketingOptIn ? 1 : 0), ("@invite", inviteCode),
            ("@hash", CodeHash(id, code)), ("@platform", platform is { } p ? DbText.Of(p) : ""), ("@device", deviceName),
            ("@now", DbTime.ToDb(now)), ("@expires", DbTime.ToDb(expires)));

        // The plain code is returned only to the caller for mailing; the response to the client
        // carries the id, the expiry and the resend delay.
        return (new ChallengeResponse(id, expires, ResendAfterSeconds), code);
    }

    private static ChallengeRow? Consume(Db db, VerifyRequest request, DateTimeOffset now, Func<ChallengeRow, bool> accepts)
    {
        var code = request.Code.Trim();
        // Malformed input is refused before any lookup and does not count as an attempt.
        if (request.ChallengeId.Length is > 64 or 0 || code.Length != 6) return null;

        var row = db.Single("SELECT id, kind, account_id, email, code_hash, platform, device_name, expires_at, attempts, consumed, name, usage, marketing_opt_in, invite_code FROM challenges WHERE id = @id", r => new ChallengeRow(r.GetString(0), r.GetString(1), DbTime.NullableString(r, 2),
            r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6), DbTime.Instant(r, 7), r.GetInt64(8), r.GetInt64(9) != 0, DbTime.NullableString(r, 10), DbTime.NullableString(r, 11), r.GetInt64(12) != 0, DbTime.NullableString(r, 13)), ("@id", request.ChallengeId));

        // Wrong kind, already used, expired or locked rows all return null without touching the
        // attempt counter.
        if (row is null || !accepts(row) || row.Consumed || row.ExpiresAt <= now || row.Attempts >= MaxCodeAttempts)
            return null;

        // Both hashes are hex strings of the same length, and a fixed-time comparison keeps the
        // timing from showing how many characters matched.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(row.CodeHash),
            Encoding.ASCII.GetBytes(CodeHash(row.Id, code))))
        {
            // Each wrong code adds one attempt; after five, even the correct code is refused by
            // the check above.
            db.Exec("UPDATE challenges SET attempts = attempts + 1 WHERE id = @id", ("@id", row.Id));
            return null;
        }

        // Marking the row consumed makes each code usable only once.
        db.Exec("UPDATE challenges SET consumed = 1 WHERE id = @id", ("@id", row.Id));
        return row;
    }

    /// <summary>
    /// Hashes "id:code", so a stored hash only matches this code on this challenge.
    /// </summary>
    private static string CodeHash(string challengeId, string code) => Tokens.Sha256Hex(challengeId + ":" + code);

    /// <summary>
    /// Only rows expired for more than an hour are deleted; for example, at 12:00 a row that
    /// expired at 11:30 stays.
    /// </summary>
    private static void PurgeChallenges(Db db, DateTimeOffset now)
        => db.Exec("DELETE FROM challenges WHERE expires_at < @cutoff", ("@cutoff", DbTime.ToDb(now - Hour)));

    /// <summary>Versendet den Code; bei Fehlern wird nur der Fehlertyp protokolliert, nie der Code.</summary>
    private async Task DeliverAsync(string email, string code)
    {
        try
        {
            // The 30-second token limits how long a send can run in the background.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await _mail.SendCodeAsync(email, code, deadline.Token).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // Only the exception type name is logged, so neither the code nor the address reaches
            // the log.
            _logger.LogWarning("Ein Anmeldecode konnte nicht verschickt werden: {Type}", error.GetType().Name);
        }
    }

    /// <summary>
    /// Field order matches the column order of the SELECT in `Consume`; changing one needs the
    /// other changed too.
    /// </summary>
    private sealed record ChallengeRow(string Id, string Kind, string? AccountId, string Email, string CodeHash, string Platform,
        string DeviceName, DateTimeOffset ExpiresAt, long Attempts, bool Consumed, string? Name, string? Usage, bool MarketingOptIn,
        string? InviteCode);
}
