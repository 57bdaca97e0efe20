/*
 * Tests the client-side pieces around the account service: settings persistence, hotkey parsing,
 * floating-icon placement, error presentation, contract JSON and the AccountClient over HTTP.
 * Settings tests use a fresh temp directory per run. For HTTP, the Service handler replaces the
 * network: each request and its body, read as a string, go to a lambda, so a test can script
 * replies, record what was uploaded, or throw to simulate a lost connection. Reply serialises
 * contract objects with ContractJson, so responses use the same snake_case wire form the client
 * parses.
 */
using System.Net;
using Diktiergeraet.Contracts;
using Diktiergeraet.Core.Client;

namespace Diktiergeraet.Tests.Core;

public class ClientTests
{
    [Fact]
    public void SettingsAreSavedNormalisedAndLoaded()
    {
        var directory = Directory.CreateTempSubdirectory("settings-").FullName;
        var path = Path.Combine(directory, ClientSettings.FileName);
        // Every value here is off on purpose, and the loaded tuple shows how saving normalises it:
        // the hotkey gets canonical spelling, the app list "Code|code" collapses to "code", port
        // 80 is replaced by 5443, and the malformed "kaputt" position entry is dropped while the
        // valid one stays.
        new ClientSettings { Hotkey = "alt + f9", Mode = ModeOverride.Business, CompatibleApps = "Code|code", Port = 80, FloatingIconPositions = "kaputt;0,0,1920,1080=5,6" }
            .Save(directory);

        var loaded = ClientSettings.Load(directory);

        Assert.Equal(("Alt+F9", ModeOverride.Business, "code", 5443, "0,0,1920,1080=5,6"),
            (loaded.Hotkey, loaded.Mode, loaded.CompatibleApps, loaded.Port, loaded.FloatingIconPositions));
        // Checks the file itself, not just the round trip: the mode is written as the upper-case
        // wire name.
        Assert.Contains("\"mode\": \"BUSINESS\"", File.ReadAllText(path));

        // A v4 file with a changed hotkey selects hotkey mode; a broken file gives the defaults.
        File.WriteAllText(path, "{\"hotkey\":\"Ctrl+Alt+D\"}");
        Assert.Equal(ActivationMode.Hotkey, ClientSettings.Load(directory).Activation);
        File.WriteAllText(path, "{kaputt");
        Assert.Equal(new ClientSettings(), ClientSettings.Load(directory));
        Directory.Delete(directory, recursive: true);
    }

    /// <summary>
    /// The canonical form orders modifiers Ctrl, Shift, Alt, Win and capitalises keys; a bare Shift
    /// plus letter, a repeated modifier and Ctrl+Tab are expected to be refused.
    /// </summary>
    [Theory]
    [InlineData("ctrl + shift + space", "Ctrl+Shift+Space")]
    [InlineData("Win+Alt+a", "Alt+Win+A")]
    [InlineData("F9", "F9")]
    [InlineData("Shift+A", null)]
    [InlineData("Ctrl+Ctrl+A", null)]
    [InlineData("Ctrl+Tab", null)]
    public void HotkeyParsesToItsCanonicalForm(string text, string? expected)
        => Assert.Equal(expected, Hotkey.TryParse(text, out var hotkey) ? hotkey.ToString() : null);

    [Fact]
    public void FloatingIconIsRememberedPerLayoutAndKeptOnScreen()
    {
        // The two monitors are listed right one first; the key is whatever LayoutKey builds from
        // them, and the same key is used both to store and to look up.
        var layout = FloatingIconPlacement.LayoutKey([new ScreenRect(1920, 0, 3840, 1080), new ScreenRect(0, 0, 1920, 1080)]);
        var positions = FloatingIconPlacement.With(FloatingIconPlacement.With("", layout, 1, 2), "0,0,800,600", 3, 4);
        // Writing the same layout again replaces its 1,2 entry with 10,20 instead of adding a
        // second one, while the 0,0,800,600 entry is kept.
        positions = FloatingIconPlacement.With(positions, layout, 10, 20);

        Assert.True(FloatingIconPlacement.TryGet(positions, layout, out var x, out var y));
        Assert.Equal((10, 20), (x, y));
        Assert.False(FloatingIconPlacement.TryGet(positions, "0,0,1,1", out _, out _));
        // A 40 by 40 icon at 5000,2000 is clamped into a 1840 by 1040 screen: 1840 - 40 = 1800 and
        // 1040 - 40 = 1000.
        Assert.Equal((1800, 1000), FloatingIconPlacement.EnsureVisible(5000, 2000, 40, 40, [new ScreenRect(0, 0, 1840, 1040)]));
    }

    /// <summary>
    /// Each row is code, HTTP status (null when no reply came), account mode, network available,
    /// expected action and retryability; the two Unauthorized rows show account mode choosing
    /// sign-in where key mode points to the settings.
    /// </summary>
    [Theory]
    [InlineData(ErrorCodes.QuotaExhausted, 402, true, true, PreviewAction.ViewAccount, false)]
    [InlineData(ErrorCodes.Unauthorized, 401, true, true, PreviewAction.SignIn, true)]
    [InlineData(ErrorCodes.Unauthorized, 401, false, true, PreviewAction.OpenSettings, true)]
    [InlineData(BackendException.Unreachable, null, true, false, PreviewAction.Retry, true)]
    [InlineData(ErrorCodes.InvalidAudio, 400, false, true, PreviewAction.None, false)]
    [InlineData(ErrorCodes.RateLimited, 429, false, true, PreviewAction.Retry, true)]
    [InlineData(ErrorCodes.UpstreamUnavailable, 502, false, true, PreviewAction.Retry, true)]
    public void BackendErrorsArePresentedByOperatingState(string code, int? status, bool accountMode, bool network, PreviewAction action, bool retry)
    {
        var presentation = DictationMessages.ForBackendError(code, "Fehler vom Dienst", accountMode, status, network);
        Assert.Equal((action, retry), (presentation.Action, presentation.CanRetry));
        // Without a network the backend's own message is replaced by the offline text, whatever
        // the code.
        if (!network) Assert.Equal(OperatingStates.Message(OperatingStates.Offline), presentation.Message);
    }

    [Fact]
    public void ContractJsonWritesSnakeCaseAndRefusesIncompleteBodies()
    {
        // Property names become snake_case, enum values upper-case wire names, and properties are
        // written in declaration order, which the exact string comparison depends on.
        Assert.Equal("{\"client_session_id\":\"s1\",\"platform\":\"WINDOWS\",\"source_app_hint\":\"NOTEPAD\",\"mode_override\":\"AUTO\",\"locale\":\"de-AT\",\"segment_count\":1}",
            ContractJson.Serialize(new DictationMetadata("s1", Platform.Windows, "NOTEPAD", ModeOverride.Auto, "de-AT", 1)));
        var result = ContractJson.TryDeserialize<DictationResult>(
            "{\"formatted_text\":\"A\",\"raw_transcript\":\"a\",\"context\":\"BUSINESS_EMAIL\",\"confidence\":\"LOW\",\"warning_codes\":[\"MODEL_FALLBACK\"],\"format_prompt_version\":\"1\"}");
        Assert.Equal((DictationContext.BusinessEmail, WarningCode.ModelFallback), (result!.Context, result.WarningCodes.Single()));

        Assert.NotNull(ContractJson.TryDeserialize<PublicConfigResponse>(
            "{\"service_version\":\"1\",\"registration\":\"INVITE\",\"free_minutes\":30,\"privacy_url\":null,\"imprint_url\":null,\"terms_url\":null,\"invites_available\":true}"));
        // A missing message, a null error_code and a non-JSON body all give null instead of an
        // exception, so callers can fall back to a generic error.
        Assert.Null(ContractJson.TryDeserialize<ErrorResponse>("{\"error_code\":\"X\"}"));
        Assert.Null(ContractJson.TryDeserialize<ErrorResponse>("{\"error_code\":null,\"message\":\"m\"}"));
        Assert.Null(ContractJson.TryDeserialize<ErrorResponse>("<html>"));
    }

    /// <summary>Answers the client's requests in place of the hosted service.</summary>
    private sealed class Service(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => answer(request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken));
    }

    private static HttpResponseMessage Reply<T>(int status, T body) => new((HttpStatusCode)status) { Content = new StringContent(ContractJson.Serialize(body)) };

    /// <summary>
    /// The token stays valid for 60 days, so nothing in these tests expires; the same instance
    /// serves as the verify reply and, through Account, as account data applied later.
    /// </summary>
    private static readonly VerifyResponse SignedIn = new("token-1", DateTimeOffset.UtcNow.AddDays(60), "device-1",
        new AccountInfo("a1", "Max", "max@example.at", UsageKind.Private, false, false, DateTimeOffset.UtcNow, null));

    [Fact]
    public async Task AccountClientSignsInDictatesAndReportsTheQuota()
    {
        string? upload = null;
        // Requests to the verify path get SignedIn; every other request is treated as the
        // dictation upload and recorded as its Authorization header followed by the body.
        var client = new AccountClient(new Uri("https://konto.invalid"), new Service((request, body) =>
        {
            if (request.RequestUri!.AbsolutePath == "/api/v1/accounts/verify") return Reply(200, SignedIn);
            upload = $"{request.Headers.Authorization} {body}";
            var reply = Reply(200, ScriptedBackend.Result("Hallo."));
            reply.Headers.Add(QuotaHeaders.GrantedSeconds, "600");
            reply.Headers.Add(QuotaHeaders.RemainingSeconds, "540");
            return reply;
        }), new MemorySessionStore());
        // A fresh temp file per run, so no quota cached by an earlier run can leak into the
        // numbers.
        var monitor = new AccountMonitor(client, new QuotaCache(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json")));

        monitor.Apply(await client.VerifyAsync("c1", "123456", CancellationToken.None));
        // The dictation call carries the token from the verify step: the upload is expected to
        // start with Bearer token-1.
        var result = await client.DictateAsync(new DictationMetadata("s1", Platform.Windows, "NOTEPAD", ModeOverride.Auto, "de-AT", 1), [[1, 2]], CancellationToken.None);

        Assert.Equal("Hallo.", result.FormattedText);
        Assert.StartsWith("Bearer token-1", upload);
        Assert.Contains("name=metadata", upload);
        Assert.Contains("\"platform\":\"WINDOWS\"", upload);
        // Segment file names are numbered from 000.
        Assert.Contains("filename=segment-000.wav", upload);
        // Granted and remaining seconds come from the reply headers, not the JSON body.
        Assert.Equal((600, 540), (monitor.Quota!.GrantedSeconds, monitor.Quota.RemainingSeconds));
        monitor.Apply(SignedIn.Account);
        // Applying the account afterwards is expected to keep the 540 remaining seconds taken from
        // the headers.
        Assert.Equal(540, monitor.Quota!.RemainingSeconds);
    }

    [Fact]
    public async Task AccountClientTurnsFailuresIntoBackendExceptions()
    {
        // The answers are used up one per request in order; the third throws inside the handler,
        // which stands for an unreachable network.
        var answers = new Queue<Func<HttpResponseMessage>>([
            () => Reply(404, new ErrorResponse(ErrorCodes.NotFound, "weg")),
            () => { var r = Reply(409, new ErrorResponse(ErrorCodes.DuplicateRequest, "läuft schon")); r.Headers.Add("Retry-After", "3"); return r; },
            () => throw new HttpRequestException("kein Netz"),
            () => Reply(401, new ErrorResponse(ErrorCodes.Unauthorized, "abgelaufen")),
        ]);
        var store = new MemorySessionStore();
        store.Save(new StoredSession("token-1", DateTimeOffset.UtcNow.AddDays(60), "device-1"));
        var client = new AccountClient(new Uri("https://konto.invalid"), new Service((_, _) => answers.Dequeue()()), store);
        var metadata = new DictationMetadata("s1", Platform.Windows, "NOTEPAD", ModeOverride.Auto, "de-AT", 1);

        // A 404 on the phase lookup gives null, not an exception.
        Assert.Null(await client.GetPhaseAsync("s1", CancellationToken.None));
        var duplicate = await Assert.ThrowsAsync<BackendException>(() => client.DictateAsync(metadata, [[1]], CancellationToken.None));
        // The Retry-After header of 3 becomes a TimeSpan of three seconds on the exception.
        Assert.Equal((ErrorCodes.DuplicateRequest, 409, TimeSpan.FromSeconds(3)), (duplicate.ErrorCode, duplicate.StatusCode, duplicate.RetryAfter));
        var offline = await Assert.ThrowsAsync<BackendException>(() => client.GetAccountAsync(CancellationToken.None));
        Assert.Equal(BackendException.Unreachable, offline.ErrorCode);
        // The 401 both throws and signs the client out: IsSignedIn turns false and the stored
        // session is deleted.
        await Assert.ThrowsAsync<BackendException>(() => client.GetAccountAsync(CancellationToken.None));
        Assert.False(client.IsSignedIn);
        Assert.Null(store.Load());
    }
}
