using System.IO;
using System.Net.Security;
using System.Security.Authentication;

namespace Diktiergeraet.Core.Client;

/// <summary>
/// The single definition of where the client talks to, and of how an HTTP connection
/// gets to the server — shared by the transcription path and the account path so they
/// cannot disagree about trust.
/// </summary>
public sealed record ServerEndpoint(string Url, string CertSha256)
{
    /// <summary>The environment variable that overrides the saved server address.</summary>
    public const string UrlVariable = "DICTATION_SERVER_URL";

    /// <summary>
    /// The variable the bundled application sets on Start. Its value is the same
    /// fingerprint the server prints and accepts anywhere as
    /// <c>DICTATION_SERVER_CERT_SHA256</c>.
    /// </summary>
    public const string CertVariable = "DICTATION_SERVER_CERT_SHA256";

    /// <summary>
    /// One address for one package, installed next to the executable. A package serves
    /// one organisation; this exists so a package is self-contained even when a
    /// different address was saved for a source checkout on the same machine.
    /// </summary>
    public const string PackagedFileName = "server-adresse.txt";

    /// <summary>
    /// Where the client talks to. Empty URL means no account server is configured and the
    /// client stays on the all-local path — the same condition both paths use, which is
    /// what keeps a machine that was never given an account server off the network.
    /// </summary>
    public static ServerEndpoint None { get; } = new("", "");

    public bool IsAccountMode => Url.Length > 0;

    /// <summary>Whether the certificate is checked at all. An empty fingerprint means "trust the OS store": that is what an installed certificate, or a real CA-issued one, relies on.</summary>
    public bool IsPinned => CertSha256.Length > 0;

    /// <summary>The server root as a base address.</summary>
    public Uri BaseAddress => new(Url);

    /// <summary>
    /// Environment overrides settings, and the value is normalised the same way wherever
    /// it comes from, so no caller does this inline.
    /// </summary>
    public static ServerEndpoint Resolve(
        ClientSettings settings,
        Func<string, string?>? environment = null,
        string packagedUrl = "")
    {
        environment ??= Environment.GetEnvironmentVariable;

        var rawUrl = environment(UrlVariable);
        // An empty environment variable is treated as unset, so exporting it blank cannot blank
        // out the saved address.
        var url = rawUrl is { Length: > 0 } ? rawUrl : settings.ServerUrl;

        var rawCert = environment(CertVariable);
        var cert = rawCert is { Length: > 0 } ? rawCert : settings.ServerCertSha256;

        // Normalisation happens before the emptiness test so an override that is plain HTTP or
        // malformed counts as absent and lets the packaged address take over.
        url = NormalizeUrl(url);

        // An address handed in with a package fills in only what nothing else provided,
        // so the person's own saved choice and an explicit override both still win.
        if (url.Length == 0)
        {
            url = NormalizeUrl(packagedUrl);
            // A packaged address never inherits a fingerprint from the environment or settings,
            // since that pin was recorded for a different server; it falls back to the OS store.
            cert = "";
        }

        // Every empty result returns the shared None instance, so callers can rely on
        // IsAccountMode alone.
        return url.Length == 0 ? None : new ServerEndpoint(url, NormalizeFingerprint(cert));
    }

    /// <summary>Reads the package's server address, or nothing when there is none.</summary>
    public static string ReadPackagedUrl(string programDirectory)
    {
        // Only IO and access errors are swallowed; a missing or unreadable file both mean no
        // packaged address.
        try
        {
            var path = Path.Combine(programDirectory, PackagedFileName);
            if (!File.Exists(path))
            {
                return "";
            }

            // First usable line wins, so a line of explanation above the address is safe.
            return NormalizeUrl(File.ReadLines(path)
                .Select(line => line.Trim())
                .FirstOrDefault(line => line.Length > 0 && !line.StartsWith('#')));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "";
        }
    }

    public static string NormalizeUrl(string? value)
    {
        var trimmed = (value ?? "").Trim();
        // A URL is accepted only when it is absolute https with a host and no user:password part;
        // any other input normalises to empty, which Resolve treats as no server.
        if (trimmed.Length == 0 || !Uri.TryCreate(trimmed, UriKind.Absolute, out var parsed)
            || parsed.Scheme != Uri.UriSchemeHttps || parsed.Host.Length == 0 || parsed.UserInfo.Length > 0)
        {
            // Plain HTTP is refused rather than dialled: it would carry the account token
            // and the transcript in cleartext, without the person's knowing.
            return "";
        }

        return parsed.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>
    /// Separators are removed because people paste them; what remains must be exactly
    /// 64 hex characters or the pin is empty. Empty means "trust the OS store", which
    /// is correct for an installed certificate and for a real CA-issued one.
    /// </summary>
    public static string NormalizeFingerprint(string? value)
    {
        // Spaces, hyphens and colons are stripped and letters lowercased, so "AB:CD:..." and
        // "abcd..." give the same pin.
        var digits = new string((value ?? "")
            .Where(c => c is not ' ' and not '-' and not ':')
            .Select(char.ToLowerInvariant)
            .ToArray());

        // A fingerprint that is not valid after cleaning silently becomes empty, which means
        // unpinned rather than an error.
        return PinnedHttp.IsValidFingerprint(digits) ? digits : "";
    }

    /// <summary>
    /// The handler every HTTP call must use. With no fingerprint this is the stock one;
    /// with one, an encrypted channel to the wrong party is still refused, which is the
    /// whole point of the pin.
    /// </summary>
    public HttpMessageHandler CreateHandler()
    {
        if (!IsPinned)
        {
            // Cookies and redirects are disabled so a response cannot send the token to another
            // host or carry session state between calls.
            return new SocketsHttpHandler
            {
                UseCookies = false,
                AllowAutoRedirect = false,
                ConnectTimeout = TimeSpan.FromSeconds(10),
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                SslOptions = new SslClientAuthenticationOptions
                {
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                },
            };
        }

        return PinnedHttp.CreateHandler(CertSha256);
    }
}
