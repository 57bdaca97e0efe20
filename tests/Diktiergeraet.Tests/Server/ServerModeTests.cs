/*
 * Runs the service in server mode as a separate process and tests registration, login, sessions,
 * account self-service, quota, invites, admin routes and the backup command over HTTP.
 * AccountServer starts one shared service in Development, where mails land as files in the outbox;
 * OutboxCode polls that folder for the six-digit code and deletes the file it read. Every test in
 * ServerModeTests shares that service, so tests that change admin settings restore them in finally
 * blocks, and stats checks use lower bounds. SmtpServerTests instead starts a local SMTP debugging
 * server, reads the code from its console output, and checks the service without an admin token.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Diktiergeraet.Contracts;
using Diktiergeraet.Core.Client;
using Diktiergeraet.Tests.Service;
using Microsoft.Data.Sqlite;

namespace Diktiergeraet.Tests.Server;

/// <summary>One service in server mode: open registration, codes in the outbox (Development), an admin token
/// and an invite link.</summary>
public sealed class AccountServer : IDisposable
{
    /// <summary>
    /// The admin token is sent as a bearer through CreateClient to reach the admin routes.
    /// </summary>
    public const string AdminToken = "verwaltung-0123456789abcdef0123456789abcdef";

    /// <summary>
    /// DICTATION_INVITE_URL is the base of the personal invite link, and the invite test expects
    /// the code appended as a query parameter.
    /// </summary>
    public RunningService Service { get; } = RunningService.Start(new()
    {
        ["DICTATION_MODE"] = "server",
        ["DICTATION_ENV"] = "Development",
        ["DICTATION_REGISTRATION"] = "open",
        ["DICTATION_ADMIN_TOKEN"] = AdminToken,
        ["DICTATION_INVITE_URL"] = "https://example.org/einladen",
    });

    public void Dispose() => Service.Dispose();
}

/// <summary>
/// The jobs of server mode through the running app. Each test calls from its own client address
/// (X-Forwarded-For from the loopback proxy), so the per-network limits of one test don't touch another.
/// </summary>
public sealed class ServerModeTests(AccountServer fixture) : IClassFixture<AccountServer>
{
    /// <summary>
    /// These are the account routes the tests call again and again.
    /// </summary>
    const string Register = "/api/v1/accounts/register", Login = "/api/v1/accounts/login", Verify = "/api/v1/accounts/verify";
    const string Settings = "/api/v1/admin/settings", Invites = "/api/v1/admin/invites";
    readonly RunningService _service = fixture.Service;

    [Fact]
    public async Task RegisterByCode_WrongCodeRefused_LoginRefreshAndLogout()
    {
        const string ip = "198.51.100.1", email = "anna@example.org";
        using var anon = Client(ip);
        var config = await Read<PublicConfigResponse>(await anon.GetAsync("/api/v1/config"));
        // Open registration with invites available is the fixture's starting state.
        Assert.Equal((RegistrationMode.Open, true), (config.Registration, config.InvitesAvailable));

        // Registering answers 202 Accepted with a challenge id, and the code arrives by mail.
        var challenge = await Read<ChallengeResponse>(await anon.PostAsync(Register,
            Json(new RegisterRequest("Anna", email, UsageKind.Business, Platform.Windows, "Büro-PC", "", true))), HttpStatusCode.Accepted);
        var code = await OutboxCode(email);
        // This picks a six-digit code that is certain to differ from the real one.
        var wrong = code == "000000" ? "111111" : "000000";
        Assert.Equal(ErrorCodes.CodeInvalid, await Error(await anon.PostAsync(Verify, Json(new VerifyRequest(challenge.ChallengeId, wrong))), HttpStatusCode.BadRequest));
        var first = await Read<VerifyResponse>(await anon.PostAsync(Verify, Json(new VerifyRequest(challenge.ChallengeId, code))));
        // The starting quota is the free minutes from the public config times 60; at 100 minutes
        // that is 6000 seconds. The marketing opt-in from the registration is kept.
        Assert.Equal((UsageKind.Business, true, config.FreeMinutes * 60L), (first.Account.Usage, first.Account.MarketingOptIn, first.Account.Quota!.GrantedSeconds));
        // A code works once.
        Assert.Equal(ErrorCodes.CodeInvalid, await Error(await anon.PostAsync(Verify, Json(new VerifyRequest(challenge.ChallengeId, code))), HttpStatusCode.BadRequest));

        // Logging in again creates a new device on the same account.
        var second = await SignIn(anon, email);
        Assert.Equal(first.Account.AccountId, second.Account.AccountId);
        Assert.NotEqual(first.DeviceId, second.DeviceId);

        using var phone = Client(ip, second.SessionToken);
        // A refresh returns a new session token.
        var refreshed = await Read<SessionRefreshResponse>(await phone.PostAsync("/api/v1/session/refresh", null));
        Assert.NotEqual(second.SessionToken, refreshed.SessionToken);
        using var renewed = Client(ip, refreshed.SessionToken);
        // Logging out with the refreshed token ends that session, and the next call gets 401.
        Assert.Equal(HttpStatusCode.NoContent, (await renewed.PostAsync("/api/v1/session/logout", null)).StatusCode);
        Assert.Equal(ErrorCodes.Unauthorized, await Error(await renewed.GetAsync("/api/v1/account"), HttpStatusCode.Unauthorized));
        using var pc = Client(ip, first.SessionToken);
        // The first device's session is not touched by the other device's logout.
        Assert.Equal(first.Account.AccountId, (await Read<AccountInfo>(await pc.GetAsync("/api/v1/account"))).AccountId);
    }

    [Fact]
    public async Task AccountSelfService_ProfileEmailDevicesExportConsentUsageAndDeletion()
    {
        const string ip = "198.51.100.2";
        // SignUp returns a signed-in client and the verify response.
        var (pc, session) = await SignUp("berta", ip);
        var patched = await Read<AccountInfo>(await pc.PatchAsync("/api/v1/account", Json(new AccountPatchRequest("Berta B.", UsageKind.Both))));
        Assert.Equal(("Berta B.", UsageKind.Both), (patched.Name, patched.Usage));

        // Granting consent records a timestamp, and a later GET returns the same record.
        var consent = await Read<MarketingConsent>(await pc.PutAsync("/api/v1/account/marketing-consent", Json(new MarketingConsentRequest(true))));
        Assert.True(consent.Granted && consent.GrantedAt is not null);
        Assert.Equal(consent, await Read<MarketingConsent>(await pc.GetAsync("/api/v1/account/marketing-consent")));
        Assert.Equal(UsageKind.Both, (await Read<UsageDeclaration>(await pc.GetAsync("/api/v1/account/usage"))).Usage);
        // Deleting the usage declaration returns it with a null usage.
        Assert.Null((await Read<UsageDeclaration>(await pc.DeleteAsync("/api/v1/account/usage"))).Usage);

        const string email = "berta.neu@example.org";
        // An email change sends a challenge to the new address, and verifying it moves the account
        // to that address.
        var change = await Read<ChallengeResponse>(await pc.PostAsync("/api/v1/account/email", Json(new EmailChangeRequest(email))), HttpStatusCode.Accepted);
        var moved = await Read<AccountInfo>(await pc.PostAsync("/api/v1/account/email/verify", Json(new VerifyRequest(change.ChallengeId, await OutboxCode(email)))));
        Assert.Equal(email, moved.Email);

        using var anon = Client(ip);
        // Signing in with the new address adds a second device.
        var phone = await SignIn(anon, email);
        var devices = await Read<AccountDeviceInfo[]>(await pc.GetAsync("/api/v1/account/devices"));
        Assert.Equal(new[] { session.DeviceId, phone.DeviceId }.Order(), devices.Select(d => d.DeviceId).Order());
        // Current marks the device of the session that made the call.
        Assert.True(devices.Single(d => d.DeviceId == session.DeviceId).Current);
        // Deleting a device returns the devices that remain, and that device's session stops
        // working.
        Assert.Equal([session.DeviceId], (await Read<AccountDeviceInfo[]>(await pc.DeleteAsync("/api/v1/account/devices/" + phone.DeviceId))).Select(d => d.DeviceId));
        using var revoked = Client(ip, phone.SessionToken);
        Assert.Equal(HttpStatusCode.Unauthorized, (await revoked.GetAsync("/api/v1/account")).StatusCode);

        // The default export is version 1 and has no usage_declaration field.
        var v1 = await (await pc.GetAsync("/api/v1/account/export")).Content.ReadAsStringAsync();
        Assert.Equal(email, ContractJson.TryDeserialize<AccountExport>(v1)!.Account.Email);
        Assert.DoesNotContain("usage_declaration", v1);
        // Version 2 adds the usage declaration and the marketing consent, and version 3 is
        // refused.
        var v2 = await Read<AccountExportV2>(await pc.GetAsync("/api/v1/account/export?version=2"));
        Assert.Equal((null, true), (v2.UsageDeclaration.Usage, v2.MarketingConsent.Granted));
        Assert.Equal(ErrorCodes.InvalidRequest, await Error(await pc.GetAsync("/api/v1/account/export?version=3"), HttpStatusCode.BadRequest));

        // Deleting the account needs the current address as confirmation, so the old address is
        // refused. After a 204 the session is gone.
        Assert.Equal(ErrorCodes.InvalidRequest, await Error(await pc.SendAsync(DeleteAccount("berta@example.org")), HttpStatusCode.BadRequest));
        Assert.Equal(HttpStatusCode.NoContent, (await pc.SendAsync(DeleteAccount(email))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await pc.GetAsync("/api/v1/account")).StatusCode);
    }

    [Fact]
    public async Task AccountClient_DictatesAgainstTheQuota_AndASpentQuotaGives402()
    {
        // As the Windows client: pinned to the server certificate, from the proxy's own address.
        var fingerprint = PinnedHttp.Fingerprint(File.ReadAllBytes(Path.Combine(_service.DataDirectory, "server-cert.cer")));
        // Each client gets a new in-memory session store, so two accounts never share a session.
        // Its handler is pinned to the fingerprint of the certificate file.
        AccountClient NewClient() => new(_service.BaseUrl, new ServerEndpoint(_service.BaseUrl.ToString(), fingerprint).CreateHandler(), new MemorySessionStore(), "1.4.2");
        var quotas = new List<QuotaUpdate>();
        using var client = NewClient();
        // Every quota update the client reports is collected, so quotas[^1] is always the latest
        // one.
        client.QuotaReported += quotas.Add;
        var challenge = await client.RegisterAsync(new RegisterRequest("Clara", "clara@example.org", UsageKind.Private, Platform.Windows, "Laptop", "", false), default);
        var account = await client.VerifyAsync(challenge.ChallengeId, await OutboxCode("clara@example.org"), default);
        var granted = account.Quota!.GrantedSeconds;

        var metadata = new DictationMetadata("diktat-1", Platform.Windows, "", ModeOverride.Auto, "de-AT", 1);
        // The three-second tone is charged as 3 seconds, as the next assertion shows.
        var wav = RunningService.ToneWav(3);
        Assert.NotEmpty((await client.DictateAsync(metadata, [wav], default)).FormattedText);
        // The update holds the granted seconds and the remaining seconds, with a null third field.
        Assert.Equal(new QuotaUpdate(granted, granted - 3, null), quotas[^1]);
        // The same recording again (the answer got lost): answered, not charged twice.
        await client.DictateAsync(metadata, [wav], default);
        // The repeat leaves the remaining seconds unchanged, and the account shows only 3 used
        // seconds.
        Assert.Equal(granted - 3, quotas[^1].RemainingSeconds);
        Assert.Equal(3, (await client.GetAccountAsync(default)).Quota!.UsedSeconds);

        using var admin = _service.CreateClient(AccountServer.AdminToken);
        // With free minutes set to 0, the next account starts with nothing to spend. The finally
        // block puts back 100.
        await Read<AdminSettings>(await admin.PutAsync(Settings, Json(new AdminSettingsRequest(FreeMinutes: 0))));
        try
        {
            using var spent = NewClient();
            spent.QuotaReported += quotas.Add;
            var second = await spent.RegisterAsync(new RegisterRequest("Dora", "dora@example.org", UsageKind.Private, Platform.Windows, "PC", "", false), default);
            await spent.VerifyAsync(second.ChallengeId, await OutboxCode("dora@example.org"), default);
            // A different client session id keeps this request from counting as a repeat of the
            // first recording.
            var refused = await Assert.ThrowsAsync<BackendException>(() => spent.DictateAsync(metadata with { ClientSessionId = "diktat-2" }, [wav], default));
            // The answer is 402 with QuotaExhausted, and the client still reports a zero quota.
            Assert.Equal((ErrorCodes.QuotaExhausted, 402), (refused.ErrorCode, refused.StatusCode));
            Assert.Equal(new QuotaUpdate(0, 0, null), quotas[^1]);
        }
        finally
        {
            await admin.PutAsync(Settings, Json(new AdminSettingsRequest(FreeMinutes: 100)));
        }
        // Other tests also dictate and fail on the shared service, so the counts are checked only
        // as lower bounds.
        var stats = await Read<AdminStats>(await admin.GetAsync("/api/v1/admin/stats"));
        Assert.True(stats.Today.Jobs >= 1 && stats.Today.AudioSeconds >= 3);
        Assert.True(stats.ErrorsToday[ErrorCodes.QuotaExhausted] >= 1);
    }

    [Fact]
    public async Task Invites_InviteModeNeedsACode_TheUsersLinkWorksUntilRevoked()
    {
        const string ip = "198.51.100.4";
        using var admin = _service.CreateClient(AccountServer.AdminToken);
        using var anon = Client(ip);
        // Switching to invite-only registration affects every test on the shared service, so the
        // finally block switches back to Open.
        await Read<AdminSettings>(await admin.PutAsync(Settings, Json(new AdminSettingsRequest(Registration: RegistrationMode.Invite))));
        try
        {
            // Registering without a code is refused with 403 InviteRequired.
            Assert.Equal(ErrorCodes.InviteRequired, await Error(await anon.PostAsync(Register, Json(Registration("fritz", ""))), HttpStatusCode.Forbidden));
            // The first argument is the use limit, so this admin code can be used once.
            var adminCode = await Read<AdminInvite>(await admin.PostAsync(Invites, Json(new AdminInviteRequest(1, 7))));
            var (fritz, _) = await SignUp("fritz", ip, adminCode.Code);

            // Each account has its own link: the configured invite URL with the code as a query
            // parameter.
            var link = await Read<InviteInfo>(await fritz.GetAsync("/api/v1/account/invite"));
            Assert.True(link.Available);
            Assert.Equal("https://example.org/einladen?code=" + link.Code, link.Url);
            await SignUp("greta", ip, link.Code);

            // Deleting the link revokes it and returns a null code, and a later registration with
            // that code is refused as invalid.
            Assert.Null((await Read<InviteInfo>(await fritz.DeleteAsync("/api/v1/account/invite"))).Code);
            Assert.Equal(ErrorCodes.InviteInvalid, await Error(await anon.PostAsync(Register, Json(Registration("hanna", link.Code!))), HttpStatusCode.Forbidden));
        }
        finally
        {
            await admin.PutAsync(Settings, Json(new AdminSettingsRequest(Registration: RegistrationMode.Open)));
        }
    }

    [Fact]
    public async Task Admin_StatsAccountsSettingsBlockGrantAndInvites_OnlyWithTheToken()
    {
        const string ip = "198.51.100.5";
        using var admin = _service.CreateClient(AccountServer.AdminToken);
        using var anon = Client(ip);
        // While an admin token is configured, a request without it gets 401 on the admin routes.
        Assert.Equal(ErrorCodes.Unauthorized, await Error(await anon.GetAsync("/api/v1/admin/stats"), HttpStatusCode.Unauthorized));

        var (emil, session) = await SignUp("emil", ip);
        var id = session.Account.AccountId;
        Assert.True((await Read<AdminStats>(await admin.GetAsync("/api/v1/admin/stats"))).Accounts.Total >= 1);
        Assert.NotNull(await Read<AdminLatency>(await admin.GetAsync("/api/v1/admin/latency")));
        Assert.Contains(await Read<AdminAccount[]>(await admin.GetAsync("/api/v1/admin/accounts")), a => a.AccountId == id && a.Email == "emil@example.org");

        // A settings change shows up at once in the public config.
        var changed = await Read<AdminSettings>(await admin.PutAsync(Settings, Json(new AdminSettingsRequest(FreeMinutes: 30))));
        Assert.Equal((30, RegistrationMode.Open), (changed.FreeMinutes, changed.Registration));
        Assert.Equal(30, (await Read<PublicConfigResponse>(await anon.GetAsync("/api/v1/config"))).FreeMinutes);
        // 100,001 free minutes is over the allowed range and is refused, so the next call restores
        // 100.
        Assert.Equal(ErrorCodes.InvalidRequest, await Error(await admin.PutAsync(Settings, Json(new AdminSettingsRequest(FreeMinutes: 100_001))), HttpStatusCode.BadRequest));
        await admin.PutAsync(Settings, Json(new AdminSettingsRequest(FreeMinutes: 100)));
        Assert.Equal(100, (await Read<AdminSettings>(await admin.GetAsync(Settings))).FreeMinutes);

        // A grant adds its seconds to the granted total, here the starting quota plus 600.
        var grant = await Read<AdminAccount>(await admin.PostAsync($"/api/v1/admin/accounts/{id}/grant", Json(new AdminGrantRequest(600))));
        Assert.Equal(session.Account.Quota!.GrantedSeconds + 600, grant.GrantedSeconds);
        Assert.Equal(grant.GrantedSeconds, (await Read<AccountInfo>(await emil.GetAsync("/api/v1/account"))).Quota!.GrantedSeconds);
        // A grant of zero is refused, and an unknown account id gives 404.
        Assert.Equal(ErrorCodes.InvalidRequest, await Error(await admin.PostAsync($"/api/v1/admin/accounts/{id}/grant", Json(new AdminGrantRequest(0))), HttpStatusCode.BadRequest));
        Assert.Equal(ErrorCodes.NotFound, await Error(await admin.PostAsync("/api/v1/admin/accounts/a_unbekannt/grant", Json(new AdminGrantRequest(60))), HttpStatusCode.NotFound));

        // A blocked account keeps neither its session nor gets a new one.
        Assert.True((await Read<AdminAccount>(await admin.PostAsync($"/api/v1/admin/accounts/{id}/block", Json(new AdminBlockRequest(true))))).Blocked);
        // While the account is blocked, its existing session gets 403 AccountBlocked.
        Assert.Equal(ErrorCodes.AccountBlocked, await Error(await emil.GetAsync("/api/v1/account"), HttpStatusCode.Forbidden));
        var login = await Read<ChallengeResponse>(await anon.PostAsync(Login, Json(new LoginRequest("emil@example.org", Platform.Windows, "PC"))), HttpStatusCode.Accepted);
        // The login challenge is still issued, but verifying its code is refused while the block
        // lasts.
        Assert.Equal(ErrorCodes.AccountBlocked, await Error(await anon.PostAsync(Verify, Json(new VerifyRequest(login.ChallengeId, await OutboxCode("emil@example.org")))), HttpStatusCode.Forbidden));
        // Lifting the block makes the old session work again.
        Assert.False((await Read<AdminAccount>(await admin.PostAsync($"/api/v1/admin/accounts/{id}/block", Json(new AdminBlockRequest(false))))).Blocked);
        Assert.Equal(HttpStatusCode.OK, (await emil.GetAsync("/api/v1/account")).StatusCode);

        var invite = await Read<AdminInvite>(await admin.PostAsync(Invites, Json(new AdminInviteRequest(3, 7))));
        // An invite made by the admin has no owner account.
        Assert.Equal((null, 3, false), (invite.OwnerAccountId, invite.MaxUses, invite.Revoked));
        Assert.Equal(ErrorCodes.InvalidRequest, await Error(await admin.PostAsync(Invites, Json(new AdminInviteRequest(0, 7))), HttpStatusCode.BadRequest));
        // Deleting an invite revokes it but keeps it in the list, flagged as revoked. An unknown
        // code gives 404.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"{Invites}/{invite.Code}")).StatusCode);
        Assert.True((await Read<AdminInvite[]>(await admin.GetAsync(Invites))).Single(i => i.Code == invite.Code).Revoked);
        Assert.Equal(ErrorCodes.NotFound, await Error(await admin.DeleteAsync($"{Invites}/ZZZZ-ZZZZ"), HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task Backup_WritesACheckedCopy_RefusesAnExistingTargetOrAMissingDatabase()
    {
        // Signing up first makes sure the copy has a known row to look for.
        await SignUp("ida", "198.51.100.6");
        var target = Path.Combine(_service.DataDirectory, "sicherung", "accounts-backup.db");
        // Exit code 0 means the copy was written.
        Assert.Equal(0, await Backup(_service.DataDirectory, target));
        // The copy is opened read-only with pooling off, so its file handle closes when the
        // connection is disposed.
        using (var copy = new SqliteConnection($"Data Source={target};Mode=ReadOnly;Pooling=False"))
        {
            copy.Open();
            using var count = copy.CreateCommand();
            count.CommandText = "SELECT COUNT(*) FROM accounts WHERE email = 'ida@example.org'";
            Assert.Equal(1L, count.ExecuteScalar());
        }
        // A second run against the target that now exists exits with 2.
        Assert.Equal(2, await Backup(_service.DataDirectory, target));
        var empty = Directory.CreateTempSubdirectory("dikt-leer-").FullName;
        try
        {
            // A directory with no database also exits with 2.
            Assert.Equal(2, await Backup(empty, Path.Combine(empty, "backup.db")));
        }
        finally
        {
            Directory.Delete(empty, true);
        }
    }

    /// <summary>
    /// Runs the service assembly with --backup in its own process. The data directory and the env
    /// file path are given through the environment.
    /// </summary>
    static async Task<int> Backup(string dataDirectory, string target)
    {
        var output = new StringBuilder();
        using var process = RunningService.Launch("Diktiergeraet.Service.dll", ["--backup", target],
            new() { ["DICTATION_DATA_DIR"] = dataDirectory, ["DICTATION_ENV_FILE"] = Path.Combine(dataDirectory, "none.env") }, output);
        // WaitAsync throws a TimeoutException if the process has not exited within 60 seconds.
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return process.ExitCode;
    }

    /// <summary>
    /// The email is derived from the name, and marketing opt-in is off.
    /// </summary>
    static RegisterRequest Registration(string name, string invite) =>
        new(name, name + "@example.org", UsageKind.Private, Platform.Windows, "PC", invite, false);

    /// <summary>Registers name@example.org and confirms the code: a signed-in client and the session.</summary>
    async Task<(HttpClient Client, VerifyResponse Session)> SignUp(string name, string ip, string? invite = null)
    {
        // The anonymous client is disposed at the end. The returned client carries the session
        // token and the same forwarded address.
        using var anon = Client(ip);
        var challenge = await Read<ChallengeResponse>(await anon.PostAsync(Register, Json(Registration(name, invite ?? ""))), HttpStatusCode.Accepted);
        var session = await Read<VerifyResponse>(await anon.PostAsync(Verify, Json(new VerifyRequest(challenge.ChallengeId, await OutboxCode(name + "@example.org")))));
        return (Client(ip, session.SessionToken), session);
    }

    async Task<VerifyResponse> SignIn(HttpClient anon, string email)
    {
        // Each login here comes from an Android device, so every sign-in adds a new device to the
        // account.
        var challenge = await Read<ChallengeResponse>(await anon.PostAsync(Login, Json(new LoginRequest(email, Platform.Android, "Telefon"))), HttpStatusCode.Accepted);
        return await Read<VerifyResponse>(await anon.PostAsync(Verify, Json(new VerifyRequest(challenge.ChallengeId, await OutboxCode(email)))));
    }

    /// <summary>
    /// A null bearer gives an anonymous client.
    /// </summary>
    HttpClient Client(string ip, string? bearer = null)
    {
        var http = _service.CreateClient(bearer);
        // The forwarded address is attached to every request from this client.
        http.DefaultRequestHeaders.Add("X-Forwarded-For", ip);
        return http;
    }

    /// <summary>The code of the newest unread mail to this address in the outbox; the file is removed once read.</summary>
    async Task<string> OutboxCode(string email)
    {
        // Development mode writes each mail as a file in this folder.
        var outbox = Path.Combine(_service.DataDirectory, "outbox");
        // The loop polls up to 100 times with a 100 ms delay after each pass, about ten seconds in
        // all, before giving up.
        for (var attempt = 0; attempt < 100; attempt++, await Task.Delay(100))
        {
            foreach (var file in Directory.Exists(outbox) ? Directory.GetFiles(outbox) : [])
            {
                var text = File.ReadAllText(file);
                var code = Regex.Match(text, @"Code lautet: (\d{6})");
                // Requiring the CRLF line ending means an address cannot match mail sent to a
                // longer address that starts with it.
                if (!text.Contains("An: " + email + "\r\n") || !code.Success) continue;
                // The file is deleted so a later call for the same address, such as a login after
                // registration, does not return the old code.
                File.Delete(file);
                return code.Groups[1].Value;
            }
        }
        throw new TimeoutException("Keine Mail an " + email);
    }

    static HttpRequestMessage DeleteAccount(string confirmEmail) =>
        new(HttpMethod.Delete, "/api/v1/account") { Content = Json(new DeleteAccountRequest(confirmEmail)) };

    /// <summary>
    /// This helper and Read and Error below are internal, so SmtpServerTests can reuse them.
    /// </summary>
    internal static StringContent Json<T>(T value) => new(ContractJson.Serialize(value), Encoding.UTF8, "application/json");

    internal static async Task<T> Read<T>(HttpResponseMessage response, HttpStatusCode status = HttpStatusCode.OK) where T : class
    {
        var body = await response.Content.ReadAsStringAsync();
        // The failure message shows the status and the body, which makes unexpected answers
        // readable in the test output.
        Assert.True(response.StatusCode == status, $"{(int)response.StatusCode}: {body}");
        return ContractJson.TryDeserialize<T>(body) ?? throw new Xunit.Sdk.XunitException("Unlesbar: " + body);
    }

    /// <summary>
    /// Error expects an ErrorResponse body with the given status and returns its error code.
    /// </summary>
    internal static async Task<string> Error(HttpResponseMessage response, HttpStatusCode status) =>
        (await Read<ErrorResponse>(response, status)).ErrorCode;
}

/// <summary>Server mode with a real SMTP server on this machine (Debian's python3-aiosmtpd) and without an
/// admin token.</summary>
public sealed class SmtpServerTests
{
    [Fact]
    public async Task CodeArrivesBySmtp_AndWithoutAdminTokenTheAdminRoutesAnswer404()
    {
        // The SMTP server gets its own free port on loopback.
        var port = RunningService.FreePort();
        var mails = new StringBuilder();
        // The -u flag turns off Python's output buffering, so printed messages reach the handlers
        // at once. aiosmtpd listens on the given address and port.
        var start = new ProcessStartInfo("/usr/bin/python3", ["-u", "-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{port}"])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var smtp = Process.Start(start)!;
        // Both output streams go into one buffer. The handlers run on other threads while
        // MailedCode reads, so access is locked.
        smtp.OutputDataReceived += (_, e) => { lock (mails) mails.AppendLine(e.Data); };
        smtp.ErrorDataReceived += (_, e) => { lock (mails) mails.AppendLine(e.Data); };
        smtp.BeginOutputReadLine();
        smtp.BeginErrorReadLine();
        try
        {
            // The test waits until the SMTP port accepts connections before the service starts, so
            // the first mail has a server to reach.
            await WaitForPort(port);
            // This service runs without the Development setting and without an admin token.
            // STARTTLS is off for the plain local server.
            using var service = RunningService.Start(new()
            {
                ["DICTATION_MODE"] = "server",
                ["DICTATION_REGISTRATION"] = "open",
                ["DICTATION_SMTP_HOST"] = "127.0.0.1",
                ["DICTATION_SMTP_PORT"] = port.ToString(),
                ["DICTATION_SMTP_FROM"] = "dienst@example.org",
                ["DICTATION_SMTP_STARTTLS"] = "false",
            });
            using var anon = service.CreateClient(null);
            var challenge = await ServerModeTests.Read<ChallengeResponse>(await anon.PostAsync("/api/v1/accounts/register",
                ServerModeTests.Json(new RegisterRequest("Jana", "jana@example.org", UsageKind.Private, Platform.Windows, "PC", "", false))), HttpStatusCode.Accepted);
            var code = await MailedCode(mails);
            var session = await ServerModeTests.Read<VerifyResponse>(await anon.PostAsync("/api/v1/accounts/verify",
                ServerModeTests.Json(new VerifyRequest(challenge.ChallengeId, code))));
            Assert.Equal("jana@example.org", session.Account.Email);
            // With SMTP configured, no outbox folder is ever created.
            Assert.False(Directory.Exists(Path.Combine(service.DataDirectory, "outbox")));

            // With no admin token configured, any bearer gets 404 on the admin routes, not the 401
            // seen when a token exists.
            using var admin = service.CreateClient("irgendeine-verwaltungskennung-0123456789abcdef");
            Assert.Equal(ErrorCodes.NotFound, await ServerModeTests.Error(await admin.GetAsync("/api/v1/admin/stats"), HttpStatusCode.NotFound));
        }
        finally
        {
            // The SMTP process is killed in finally so it does not outlive a failed test.
            smtp.Kill();
        }
    }

    static async Task WaitForPort(int port)
    {
        // Each failed connect is retried after 100 ms. Once attempt reaches 100, the filter no
        // longer matches and the SocketException propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var probe = new TcpClient();
                await probe.ConnectAsync(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (attempt < 100)
            {
                await Task.Delay(100);
            }
        }
    }

    /// <summary>The code from the message the SMTP server printed; the body may come base64-encoded.</summary>
    static async Task<string> MailedCode(StringBuilder mails)
    {
        // The output is polled every 100 ms, up to 100 times.
        for (var attempt = 0; attempt < 100; attempt++, await Task.Delay(100))
        {
            string text;
            lock (mails) text = mails.ToString();
            // The server prints END MESSAGE after each mail, and only the text before the first
            // marker is examined.
            var end = text.IndexOf("END MESSAGE", StringComparison.Ordinal);
            if (end < 0) continue;
            var message = text[..end];
            Assert.Contains("To: jana@example.org", message);
            // A plain-text body is matched directly.
            var plain = Regex.Match(message, @"Code lautet: (\d{6})");
            if (plain.Success) return plain.Groups[1].Value;
            // Otherwise the body is taken to start after the first blank line that follows the
            // word base64.
            var body = message[(message.IndexOf("\n\n", message.IndexOf("base64", StringComparison.Ordinal), StringComparison.Ordinal) + 2)..];
            // Characters outside the base64 alphabet, such as line breaks, are stripped before
            // decoding as UTF-8.
            var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Replace(body, @"[^A-Za-z0-9+/=]", "")));
            return Regex.Match(decoded, @"Code lautet: (\d{6})").Groups[1].Value;
        }
        throw new TimeoutException("Keine Mail angekommen:\n" + mails);
    }
}
