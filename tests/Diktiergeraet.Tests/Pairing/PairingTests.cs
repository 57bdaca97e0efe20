/*
 * Tests phone pairing and signed phone requests against a running service over HTTPS. A class
 * fixture starts one personal-mode service that advertises a public URL. The PC side uses
 * BackendClient to start pairing, list devices and revoke them. The phone side is an HttpClient
 * pinned to the certificate fingerprint from the pairing response; it posts a code, a name and a
 * P-256 public key, then signs every request with that key. Signed sends a bearer token plus
 * device id, timestamp, nonce and an ECDSA signature, and the tests vary each of these to check
 * refusals. A separate test starts a home-network service and compares the URLs it advertises with
 * this machine's interface addresses.
 */
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Diktiergeraet.Contracts;
using Diktiergeraet.Core.Client;
using Diktiergeraet.Tests.Service;
using Xunit.Abstractions;

namespace Diktiergeraet.Tests.Pairing;

/// <summary>
/// One personal-mode service with a public address for phones. It listens on 127.0.0.1 only:
/// DICTATION_LAN_ENABLED widens the binding and, without public addresses, hands out this PC's
/// own (PairingAddressTests); the routes behave the same.
/// </summary>
public sealed class PairingServiceFixture : IDisposable
{
    /// <summary>
    /// This is the only address the fixture advertises. It must come back unchanged in ServerUrls
    /// and URL-escaped in the pairing URI.
    /// </summary>
    public const string PublicUrl = "https://diktat.heimnetz.example:5443";

    /// <summary>
    /// The service is created once per test class through IClassFixture, so every PairingTests case
    /// shares one service, data directory and device list.
    /// </summary>
    public RunningService Service { get; } = RunningService.Start(new() { ["DICTATION_PUBLIC_URLS"] = PublicUrl });

    public void Dispose() => Service.Dispose();
}

public sealed class PairingTests(PairingServiceFixture fixture) : IClassFixture<PairingServiceFixture>
{
    /// <summary>
    /// Each test that needs a code starts pairing on this shared service and gets a fresh code.
    /// </summary>
    readonly RunningService _service = fixture.Service;

    /// <summary>A phone after pairing: its id and token, and the key it signs with.</summary>
    sealed record Phone(string DeviceId, string Token, ECDsa Key);

    [Fact]
    public async Task PairedPhoneDictatesIsListedAndIsRefusedOnceRevoked()
    {
        using var backend = new BackendClient(_service.BaseUrl, _service.DataDirectory);
        var start = await backend.StartPairingAsync(CancellationToken.None);

        // The hash is computed from the certificate file the service wrote into its data
        // directory, and pairing must report the same value.
        var fingerprint = PinnedHttp.Fingerprint(File.ReadAllBytes(Path.Combine(_service.DataDirectory, "server-cert.cer")));
        Assert.Equal(fingerprint, start.CertSha256);
        Assert.Equal(new[] { PairingServiceFixture.PublicUrl }, start.ServerUrls);
        // The URI carries the code, then the fingerprint, then the escaped URL as the last
        // parameter.
        Assert.Equal($"diktiergeraet://pair?code={start.PairingCode}&cert={fingerprint}&url="
                     + Uri.EscapeDataString(PairingServiceFixture.PublicUrl), start.PairingUri);
        // The lower bound allows for the time that passed between issuing the code and this check.
        Assert.InRange(start.ExpiresAt - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(5));

        // The phone trusts the fingerprint from the QR code, not the machine's store; the user may
        // type the code in lower case with a space.
        using var http = PhoneHttp(start.CertSha256);
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The test takes the first four characters in lower case, adds a space, then appends the
        // rest, so the service must ignore case and whitespace.
        var typed = start.PairingCode[..4].ToLowerInvariant() + " " + start.PairingCode[4..];
        using var paired = await Complete(http, typed, "Annas Handy", key);
        Assert.Equal(HttpStatusCode.OK, paired.StatusCode);
        var response = ContractJson.TryDeserialize<PairingCompleteResponse>(await paired.Content.ReadAsStringAsync())!;
        var phone = new Phone(response.DeviceId, response.Token, key);

        // The phase route is keyed on this session id through DictationPhases.Path, so the
        // follow-up phase request uses the same id.
        var sessionId = Guid.NewGuid().ToString("N");
        using var dictated = await http.SendAsync(Signed(phone, HttpMethod.Post, "/api/v1/dictations",
            RunningService.DictationForm(sessionId, RunningService.ToneWav(1))));
        Assert.Equal(HttpStatusCode.OK, dictated.StatusCode);
        // The mock provider answers with a fixed sentence whatever the tone audio holds.
        Assert.Equal("Das ist ein Testdiktat vom Mock-Anbieter ohne echte Spracherkennung.",
            ContractJson.TryDeserialize<DictationResult>(await dictated.Content.ReadAsStringAsync())!.FormattedText);
        using var phase = await http.SendAsync(Signed(phone, HttpMethod.Get, DictationPhases.Path(sessionId)));
        Assert.Equal(HttpStatusCode.OK, phase.StatusCode);

        // The shared service may hold devices from other tests, so the lookup filters by this
        // device id and asserts exactly one match.
        var listed = Assert.Single(await backend.ListDevicesAsync(CancellationToken.None), d => d.DeviceId == phone.DeviceId);
        Assert.Equal("Annas Handy", listed.DeviceName);
        Assert.False(listed.Revoked);
        // LastSeenAt is set because the phone has already made signed calls.
        Assert.NotNull(listed.LastSeenAt);
        // The listed expiry must equal the token expiry from the pairing response.
        Assert.Equal(response.TokenExpiresAt, listed.ExpiresAt);

        // RevokeDeviceAsync returns the updated device list.
        var afterRevoke = await backend.RevokeDeviceAsync(phone.DeviceId, CancellationToken.None);
        Assert.True(afterRevoke.Single(d => d.DeviceId == phone.DeviceId).Revoked);
        using var refused = await http.SendAsync(Signed(phone, HttpMethod.Post, "/api/v1/dictations",
            RunningService.DictationForm(Guid.NewGuid().ToString("N"), RunningService.ToneWav(1))));
        // The signature is still valid, but the device is revoked, so the request gets 401.
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Fact]
    public async Task PairingCodesAreSingleUseBurnAfterFiveWrongGuessesAndSurviveABadKey()
    {
        var start = await StartAsync();
        using var http = PhoneHttp(start.CertSha256);
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        // A single wrong guess stays under the limit, so the real code still works further down.
        await AssertRefused(await Complete(http, "WRONG234", "Handy", key), 400, ErrorCodes.CodeInvalid);
        // A key that is not P-256 is refused before the code is looked at, so the code survives.
        var rsa = Convert.ToBase64String(RSA.Create(2048).ExportSubjectPublicKeyInfo());
        // The key argument is null here, and an RSA SubjectPublicKeyInfo is passed as the public
        // key instead.
        await AssertRefused(await Complete(http, start.PairingCode, "Handy", null, rsa), 400, ErrorCodes.PairingFailed);
        // A blank device name is refused as an invalid request, and the code survives this too.
        await AssertRefused(await Complete(http, start.PairingCode, " ", key), 400, ErrorCodes.InvalidRequest);
        Assert.Equal(HttpStatusCode.OK, (await Complete(http, start.PairingCode, "Handy", key)).StatusCode);
        // The code was used once just above, so a second phone cannot use it.
        await AssertRefused(await Complete(http, start.PairingCode, "Zweites Handy", key), 400, ErrorCodes.CodeInvalid);

        // A fresh code is issued for the limit check.
        start = await StartAsync();
        // Five distinct wrong codes are sent. After the fifth one, the real code is refused as
        // well.
        for (var i = 0; i < 5; i++)
            await AssertRefused(await Complete(http, "WRONG23" + i, "Handy", key), 400, ErrorCodes.CodeInvalid);
        await AssertRefused(await Complete(http, start.PairingCode, "Handy", key), 400, ErrorCodes.CodeInvalid);
    }

    [Fact]
    public async Task ReplayedStaleOrMisdirectedSignaturesAndLocalRoutesAreRefusedForAPhone()
    {
        var start = await StartAsync();
        using var http = PhoneHttp(start.CertSha256);
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var response = ContractJson.TryDeserialize<PairingCompleteResponse>(
            await (await Complete(http, start.PairingCode, "Handy", key)).Content.ReadAsStringAsync())!;
        var phone = new Phone(response.DeviceId, response.Token, key);
        var path = DictationPhases.Path("replay");
        // The nonce is fixed here so the identical request can be sent twice.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // The first use of the nonce passes, and the replay with the same nonce gets 401.
        Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(Signed(phone, HttpMethod.Get, path, nonce: nonce))).StatusCode);
        await AssertRefused(await http.SendAsync(Signed(phone, HttpMethod.Get, path, nonce: nonce)), 401, ErrorCodes.Unauthorized);
        // A timestamp 400 seconds in the past is refused as stale.
        await AssertRefused(await http.SendAsync(Signed(phone, HttpMethod.Get, path, timestamp: now - 400)), 401, ErrorCodes.Unauthorized);
        // Every other header is signed correctly, but the bearer token is not the device's, so the
        // request is refused.
        await AssertRefused(await http.SendAsync(Signed(phone with { Token = new string('x', 43) }, HttpMethod.Get, path)), 401, ErrorCodes.Unauthorized);
        // Signed for the phase route but sent to the dictation route.
        var misdirected = Signed(phone, HttpMethod.Get, path);
        // The signing string covers the method and the path, so changing both after signing makes
        // the signature invalid.
        misdirected.RequestUri = new Uri("/api/v1/dictations", UriKind.Relative);
        misdirected.Method = HttpMethod.Post;
        await AssertRefused(await http.SendAsync(misdirected), 401, ErrorCodes.Unauthorized);
        // A phone's valid signature does not open the routes of the PC itself.
        await AssertRefused(await http.SendAsync(Signed(phone, HttpMethod.Get, "/api/v1/devices")), 401, ErrorCodes.Unauthorized);
    }

    /// <summary>
    /// Each call starts a new pairing and so hands out a new code. The BackendClient is disposed
    /// afterwards.
    /// </summary>
    async Task<PairingStartResponse> StartAsync()
    {
        using var backend = new BackendClient(_service.BaseUrl, _service.DataDirectory);
        return await backend.StartPairingAsync(CancellationToken.None);
    }

    /// <summary>
    /// The handler accepts only the certificate with this fingerprint. Request paths are relative
    /// to the service URL.
    /// </summary>
    HttpClient PhoneHttp(string certSha256) =>
        new(PinnedHttp.CreateHandler(certSha256)) { BaseAddress = _service.BaseUrl };

    /// <summary>
    /// An explicit publicKey wins. Without one, key must be non-null, and its SubjectPublicKeyInfo
    /// is sent in base64.
    /// </summary>
    static Task<HttpResponseMessage> Complete(HttpClient http, string code, string name, ECDsa? key, string? publicKey = null) =>
        http.PostAsync("/api/v1/pairing/complete", new StringContent(ContractJson.Serialize(
            new PairingCompleteRequest(code, name, publicKey ?? Convert.ToBase64String(key!.ExportSubjectPublicKeyInfo()))),
            Encoding.UTF8, "application/json"));

    /// <summary>The request as a phone sends it: bearer token and the four signed headers.</summary>
    static HttpRequestMessage Signed(Phone phone, HttpMethod method, string path, HttpContent? content = null,
                                     string? nonce = null, long? timestamp = null)
    {
        // The stamp is in Unix seconds with the invariant culture. A caller may pass an older
        // value to test staleness.
        var stamp = (timestamp ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds()).ToString(CultureInfo.InvariantCulture);
        nonce ??= Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // The signed string is built from the device id, stamp, nonce, method and path. The
        // request body is not part of it.
        var signed = DeviceAuthHeaders.BuildSigningString(phone.DeviceId, stamp, nonce, method.Method, path);
        // The signature uses the DER sequence format, not .NET's default IEEE P1363 layout.
        var signature = phone.Key.SignData(Encoding.UTF8.GetBytes(signed), HashAlgorithmName.SHA256,
                                           DSASignatureFormat.Rfc3279DerSequence);
        // The path is relative and resolves against the client's BaseAddress.
        var request = new HttpRequestMessage(method, path) { Content = content };
        request.Headers.Authorization = new("Bearer", phone.Token);
        request.Headers.Add(DeviceAuthHeaders.DeviceId, phone.DeviceId);
        request.Headers.Add(DeviceAuthHeaders.Timestamp, stamp);
        request.Headers.Add(DeviceAuthHeaders.Nonce, nonce);
        request.Headers.Add(DeviceAuthHeaders.Signature, Convert.ToBase64String(signature));
        return request;
    }

    /// <summary>
    /// The response is disposed after the checks. If the body does not deserialize, the null error
    /// code makes the assertion fail.
    /// </summary>
    static async Task AssertRefused(HttpResponseMessage response, int status, string code)
    {
        using (response)
        {
            Assert.Equal(status, (int)response.StatusCode);
            Assert.Equal(code, ContractJson.TryDeserialize<ErrorResponse>(await response.Content.ReadAsStringAsync())?.ErrorCode);
        }
    }
}

/// <summary>
/// These tests get no shared fixture; each one starts its own service.
/// </summary>
public sealed class PairingAddressTests(ITestOutputHelper output)
{
    [Fact]
    public async Task WithHomeNetworkAccessAndNoPublicUrlsTheCodeCarriesThisMachinesAddresses()
    {
        // Home-network access is on and no public URLs are set, so the service derives the
        // advertised addresses itself.
        using var service = RunningService.Start(new() { ["DICTATION_LAN_ENABLED"] = "true" });
        using var backend = new BackendClient(service.BaseUrl, service.DataDirectory);
        var start = await backend.StartPairingAsync(CancellationToken.None);

        var port = service.BaseUrl.Port;
        // The expected set is every non-loopback IPv4 unicast address on an interface that is up,
        // as https with the service's port, de-duplicated and sorted.
        var expected = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
            .Select(a => $"https://{a.Address}:{port}").Distinct().Order().ToList();
        // A machine with only loopback, such as a minimal container, has nothing to list, and the
        // test then expects the bound base URL.
        if (expected.Count == 0)
        {
            output.WriteLine("This machine has no non-loopback IPv4 address on an interface that is up: checking the fallback to the bound URL.");
            // The bound URL is expected without its trailing slash.
            expected = [service.BaseUrl.ToString().TrimEnd('/')];
        }
        // The advertised list is sorted before comparing, so its order does not matter.
        Assert.Equal(expected, start.ServerUrls.Order());
        // Each URL must appear as its own escaped url parameter in the pairing URI.
        Assert.All(expected, url => Assert.Contains("&url=" + Uri.EscapeDataString(url), start.PairingUri));
    }
}
