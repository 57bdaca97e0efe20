using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Diktiergeraet.Contracts;
namespace Diktiergeraet.Core.Client;

/// <summary>The hosted account backend: out-of-band login, sessions, the dictation, and
/// the metering every request reports back.</summary>
public sealed class AccountClient : IDictationBackend, IDictationPhases, IDisposable
{
  public static readonly TimeSpan RefreshThreshold = TimeSpan.FromDays(30);
  private static readonly TimeSpan ShortTimeout = TimeSpan.FromSeconds(30);
  // PATCH bodies share the contract's serialization semantics and leave out null fields.
  private static readonly JsonSerializerOptions PatchOptions = new(ContractJson.Options)
  {
    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
  };

  public bool SessionPersisted { get; private set; } = true;

  private readonly HttpClient _http;
  private readonly ISessionStore _store;
  private readonly TimeProvider _time;
  private readonly string _appVersion;
  private readonly Lock _gate = new();
  private StoredSession? _session;

  /// <param name="appVersion">Sent as X-App-Version so the server can answer 426 for
  /// builds that are no longer served; empty sends no header.</param>
  public AccountClient(Uri baseAddress, HttpMessageHandler handler, ISessionStore store, string appVersion = "", TimeProvider? time = null)
  {
    // Anything other than HTTPS is refused up front, before a bearer token could be sent in clear
    // text.
    if (baseAddress.Scheme != Uri.UriSchemeHttps)
    {
      throw new ArgumentException("Der Dienst wird nur über HTTPS angesprochen.", nameof(baseAddress));
    }
    // The client-wide timeout is switched off. Each request instead gets its own limit through the
    // linked token in ExchangeAsync, so dictation uploads and short calls can have different
    // limits.
    _http = new HttpClient(handler, disposeHandler: true) { BaseAddress = baseAddress, Timeout = Timeout.InfiniteTimeSpan };
    _store = store;
    _time = time ?? TimeProvider.System;
    _appVersion = SanitizeVersion(appVersion);
    // The stored session is loaded once here. After that, only Replace and Drop change it.
    _session = store.Load();
  }

  public bool IsSignedIn => Session is not null;
  public string DeviceId => Session?.DeviceId ?? "";
  /// <summary>When the current session stops being honoured, or null when signed out.</summary>
  public DateTimeOffset? SessionExpiresAt => Session?.ExpiresAt;

  public event Action? SessionChanged;
  public event Action<QuotaUpdate>? QuotaReported;

  public void Dispose() => _http.Dispose();

  public async Task<PublicConfigResponse> GetConfigAsync(CancellationToken cancellationToken)
    => Parse<PublicConfigResponse>(await SendAsync(HttpMethod.Get, "/api/v1/config", null, ShortTimeout, false, cancellationToken).ConfigureAwait(false));

  public async Task<ChallengeResponse> RegisterAsync(RegisterRequest request, CancellationToken cancellationToken)
    => Parse<ChallengeResponse>(await SendAsync(HttpMethod.Post, "/api/v1/accounts/register", Json(request), ShortTimeout, false, cancellationToken).ConfigureAwait(false));

  public async Task<ChallengeResponse> LoginAsync(LoginRequest request, CancellationToken cancellationToken)
    => Parse<ChallengeResponse>(await SendAsync(HttpMethod.Post, "/api/v1/accounts/login", Json(request), ShortTimeout, false, cancellationToken).ConfigureAwait(false));

  public async Task<AccountInfo> VerifyAsync(string challengeId, string code, CancellationToken cancellationToken)
  {
    var body = Parse<VerifyResponse>(await SendAsync(HttpMethod.Post, "/api/v1/accounts/verify", Json(new VerifyRequest(challengeId, code)), ShortTimeout, false, cancellationToken).ConfigureAwait(false));
    Replace(new StoredSession(body.SessionToken, body.SessionExpiresAt, body.DeviceId));
    return body.Account;
  }

  /// <summary>Renews the session if it is close to expiry.</summary>
  public async Task<bool> RefreshIfDueAsync(CancellationToken cancellationToken)
  {
    var current = Session;
    // Renewal happens only once less than RefreshThreshold is left. A session expiring in 10 days
    // is renewed, and one expiring in 45 days is left alone and returns false.
    if (current is null || current.ExpiresAt - _time.GetUtcNow() >= RefreshThreshold)
    {
      return false;
    }
    var body = Parse<SessionRefreshResponse>(await SendAsync(HttpMethod.Post, "/api/v1/session/refresh", null, ShortTimeout, true, cancellationToken).ConfigureAwait(false));
    // `with` keeps the stored DeviceId, because the refresh reply carries only a new token and
    // expiry.
    Replace(current with { Token = body.SessionToken, ExpiresAt = body.SessionExpiresAt });
    return true;
  }

  public async Task<bool> LogoutAsync(CancellationToken cancellationToken)
  {
    if (Session is null)
    {
      return true;
    }
    // A failed logout call still signs out locally. The return value only tells whether the server
    // confirmed the sign-out.
    var confirmed = true;
    try
    {
      await SendAsync(HttpMethod.Post, "/api/v1/session/logout", null, ShortTimeout, true, cancellationToken).ConfigureAwait(false);
    }
    catch (BackendException)
    {
      confirmed = false;  // the session token may still be valid server-side
    }
    // This is set before Replace(null) so that SessionChanged handlers already see that the user
    // signed out.
    SignedOutByUser = true;
    Replace(null);
    return confirmed;
  }

  // ---- account management ---------------------------------------------------

  public async Task<AccountInfo> GetAccountAsync(CancellationToken cancellationToken)
    => Parse<AccountInfo>(await SendAsync(HttpMethod.Get, "/api/v1/account", null, ShortTimeout, true, cancellationToken).ConfigureAwait(false));

  public async Task<AccountInfo> UpdateAccountAsync(AccountPatchRequest patch, CancellationToken cancellationToken)
  {
    var content = new StringContent(JsonSerializer.Serialize(patch, PatchOptions), Encoding.UTF8, "application/json");
    return Parse<AccountInfo>(await SendAsync(HttpMethod.Patch, "/api/v1/account", content, ShortTimeout, true, cancellationToken).ConfigureAwait(false));
  }

  public async Task<ChallengeResponse> ChangeEmailAsync(string email, CancellationToken cancellationToken)
    => Parse<ChallengeResponse>(await SendAsync(HttpMethod.Post, "/api/v1/account/email", Json(new EmailChangeRequest(email)), ShortTimeout, true, cancellationToken).ConfigureAwait(false));

  public async Task<AccountInfo> VerifyEmailChangeAsync(string challengeId, string code, CancellationToken cancellationToken)
    => Parse<AccountInfo>(await SendAsync(HttpMethod.Post, "/api/v1/account/email/verify", Json(new VerifyRequest(challengeId, code)), ShortTimeout, true, cancellationToken).ConfigureAwait(false));

  public async Task<IReadOnlyList<AccountDeviceInfo>> ListDevicesAsync(CancellationToken cancellationToken)
    => Parse<AccountDeviceInfo[]>(await SendAsync(HttpMethod.Get, "/api/v1/account/devices", null, ShortTimeout, true, cancellationToken).ConfigureAwait(false));

  /// <summary>Revokes another device's sessions; the list the server returns afterwards
  /// is the new authoritative one.</summary>
  public async Task<IReadOnlyList<AccountDeviceInfo>> RevokeDeviceAsync(string deviceId, CancellationToken cancellationToken)
    => Parse<AccountDeviceInfo[]>(await SendAsync(HttpMethod.Delete, "/api/v1/account/devices/" + Uri.EscapeDataString(deviceId), null, ShortTimeout, true, cancellationToken).ConfigureAwait(false));

  /// <summary>The complete account export, exactly as served so saving it to a file
  /// keeps its format.</summary>
  public async Task<string> ExportAsync(CancellationToken cancellationToken)
  {
    var body = await SendAsync(HttpMethod.Get, "/api/v1/account/export", null, ShortTimeout, true, cancellationToken).ConfigureAwait(false);
    // The parsed object is thrown away. Its only job is to raise BACKEND_INVALID_RESPONSE before
    // an unusable export reaches the caller, while the raw text is what gets returned.
    Parse<AccountExport>(body);  // validate before handing it to the caller
    return body;
  }

  public async Task DeleteAccountAsync(string confirmEmail, CancellationToken cancellationToken)
  {
    await SendAsync(HttpMethod.Delete, "/api/v1/account", Json(new DeleteAccountRequest(confirmEmail)), ShortTimeout, true, cancellationToken).ConfigureAwait(false);
    // The local session is cleared only after the server accepted the deletion. A failed delete
    // throws first and keeps the user signed in.
    SignedOutByUser = true;
    Replace(null);
  }

  // ---- invite ----------------------------------------------------------------

  public async Task<InviteInfo> GetInviteAsync(CancellationToken cancellationToken)
    => Parse<InviteInfo>(await SendAsync(HttpMethod.Get, "/api/v1/account/invite", null, ShortTimeout, true, cancellationToken).ConfigureAwait(false));

  public async Task<InviteInfo> RevokeInviteAsync(CancellationToken cancellationToken)
    => Parse<InviteInfo>(await SendAsync(HttpMethod.Delete, "/api/v1/account/invite", null, ShortTimeout, true, cancellationToken).ConfigureAwait(false));

  // ---- dictation ------------------------------------------------------------
  // Nothing re-sends a multipart body the service may already have charged for,
  // and a rejected session clears the local one.

  public async Task<DictationResult> DictateAsync(DictationMetadata metadata, IReadOnlyList<byte[]> wavSegments, CancellationToken cancellationToken)
  {
    // The token is captured once. The same value goes on the request and is later compared in
    // Drop, even if the session changes meanwhile.
    var token = Session?.Token ?? throw NotSignedIn();
    var form = BackendClient.DictationForm(metadata, wavSegments);

    // ExchangeAsync is called directly rather than SendAsync, so a 402 reply can still report its
    // quota before the failure is thrown.
    var reply = await ExchangeAsync(HttpMethod.Post, "/api/v1/dictations", form, BackendClient.DictationTimeout, token, cancellationToken).ConfigureAwait(false);
    // Metering answers carry their counters, so a dictation refused for exhausted
    // quota still moves the footer number.
    if (reply.Quota is { } quota && reply.Status is 200 or 402)
    {
      QuotaReported?.Invoke(quota);
    }
    if (reply.Status != 200)
    {
      throw Failure(reply, token);
    }
    return Parse<DictationResult>(reply.Body, reply.Status);
  }

  public async Task<string?> GetPhaseAsync(string clientSessionId, CancellationToken cancellationToken)
  {
    var token = Session?.Token ?? throw NotSignedIn();
    // Pre-observability services simply lack the endpoint: 404 means UNKNOWN.
    var reply = await ExchangeAsync(HttpMethod.Get, DictationPhases.Path(clientSessionId), null, BackendClient.PhaseTimeout, token, cancellationToken).ConfigureAwait(false);
    // Any status other than 200 or 404 is reported as an invalid response. It bypasses Failure, so
    // a 401 here never drops the session.
    return BackendClient.PhaseOf(reply.Status, reply.Body);
  }

  private StoredSession? Session { get { lock (_gate) { return _session; } } }

  /// <summary>Whether the session was most recently torn down by an explicit user
  /// action (log out or account deletion) rather than rejected by the server.</summary>
  public bool SignedOutByUser { get; private set; }

  /// <summary>Serializes session writes and raises <see cref="SessionChanged"/>. A failing
  /// store degrades instead of propagating: <see cref="SessionPersisted"/> says whether the
  /// session survives a restart.</summary>
  private void Replace(StoredSession? session)
  {
    lock (_gate)
    {
      if (session is not null)
      {
        // A new session clears SignedOutByUser. Replace(null) leaves it as the caller set it.
        SignedOutByUser = false;
      }
      _session = session;
      try
      {
        if (session is null) { _store.Clear(); } else { _store.Save(session); }
        SessionPersisted = true;
      }
      // a store that cannot persist must not abort the request that just succeeded
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or PlatformNotSupportedException)
      {
        SessionPersisted = false;
      }
    }
    // The event fires after the lock is released, so handlers never run while the gate is held.
    // They always see the new session, not an intermediate state.
    SessionChanged?.Invoke();
  }

  /// <summary>Clears the session only if it is the one <paramref name="rejectedToken"/>
  /// belongs to: an in-flight request answered late must not evict a newer login.</summary>
  private void Drop(string rejectedToken)
  {
    lock (_gate)
    {
      // A 401 that arrives for an older token must leave a session created since then in place.
      // Only the exact token the request was sent with is cleared.
      if (_session?.Token != rejectedToken)
      {
        return;
      }
      // A server rejection is not a user action, so SignedOutByUser reads false after this drop.
      SignedOutByUser = false;
      _session = null;
      // As in Replace, a store that cannot clear degrades to SessionPersisted instead of escaping.
      try
      {
        _store.Clear();
        SessionPersisted = true;
      }
      catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or PlatformNotSupportedException)
      {
        SessionPersisted = false;
      }
    }
    SessionChanged?.Invoke();
  }

  private static BackendException NotSignedIn()
    => new("UNAUTHORIZED", "Bitte melde dich erneut an.", 401);

  private static StringContent Json<T>(T value) => new(ContractJson.Serialize(value), Encoding.UTF8, "application/json");

  private static T Parse<T>(string body, int? status = null) where T : class => BackendClient.Parse<T>(body, status);

  /// <summary>Keeps only ASCII letters, digits and '.', '-', '+', at most 20 characters,
  /// so the value is always a valid header.</summary>
  private static string SanitizeVersion(string version)
  {
    var clean = new string(version.Where(static c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '+').ToArray());
    // The result is cut to 20 characters. A 25-character cleaned version keeps its first 20, and
    // an input with no allowed characters gives "", which sends no header.
    return clean.Length <= 20 ? clean : clean[..20];
  }

  /// <summary>The server's error code and message surface verbatim; a 401 UNAUTHORIZED
  /// drops the session it was sent with.</summary>
  private BackendException Failure(Reply reply, string? usedToken)
  {
    var failure = BackendClient.Failure(reply.Status, reply.Body, reply.RetryAfter);
    // Both status 401 and the UNAUTHORIZED error code are required. A 401 carrying any other code,
    // or a reply to an unauthenticated call, leaves the session untouched.
    if (usedToken is not null && reply.Status == 401 && failure.ErrorCode == "UNAUTHORIZED")
    {
      Drop(usedToken);
    }
    return failure;
  }

  /// <param name="authenticated">Attach the session token; without a session the
  /// request is not sent.</param>
  private async Task<string> SendAsync(HttpMethod method, string path, HttpContent? content, TimeSpan timeout, bool authenticated, CancellationToken cancellationToken)
  {
    string? token = null;
    if (authenticated)
    {
      token = Session?.Token;
      if (token is null)
      {
        // The request message is never built on this path, so nothing else would dispose the
        // content.
        content?.Dispose();  // a signed-out caller skips the request entirely
        throw NotSignedIn();
      }
    }
    var reply = await ExchangeAsync(method, path, content, timeout, token, cancellationToken).ConfigureAwait(false);
    if (reply.Status is < 200 or >= 300)
    {
      throw Failure(reply, token);
    }
    return reply.Body;
  }

  private async Task<Reply> ExchangeAsync(HttpMethod method, string path, HttpContent? content, TimeSpan timeout, string? token, CancellationToken cancellationToken)
  {
    // Disposing the request also disposes its content, including the multipart form and its audio
    // parts.
    using var request = new HttpRequestMessage(method, path) { Content = content };
    if (token is not null)
    {
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }
    if (_appVersion.Length > 0)
    {
      // TryAddWithoutValidation is acceptable here because SanitizeVersion has already limited the
      // value to header-safe ASCII.
      request.Headers.TryAddWithoutValidation("X-App-Version", _appVersion);
    }
    var (status, body, headers) = await BackendClient.ExchangeAsync(_http, request, timeout, cancellationToken).ConfigureAwait(false);
    return new Reply(status, body, ReadQuota(headers), BackendClient.ReadRetryAfter(headers, _time));
  }

  /// <summary>Both counters or nothing: a half-parsed footer number would read as a fact.</summary>
  private static QuotaUpdate? ReadQuota(HttpResponseHeaders headers)
  {
    var granted = Number(headers, "X-Quota-Granted-Seconds");
    var remaining = Number(headers, "X-Quota-Remaining-Seconds");
    if (granted is null || remaining is null)
    {
      return null;
    }
    var warning = Number(headers, "X-Quota-Warning-Minutes");
    // The warning must be a positive value that fits in an int. A value of 0, or one larger than
    // int.MaxValue, becomes null rather than a bogus or overflowed number of minutes.
    return new QuotaUpdate(granted.Value, remaining.Value, warning is > 0 and <= int.MaxValue ? (int)warning : null);
  }

  private static long? Number(HttpResponseHeaders headers, string name)
    => headers.TryGetValues(name, out var values) && long.TryParse(values.FirstOrDefault(), NumberStyles.None, CultureInfo.InvariantCulture, out var value)
      ? value
      : null;

  /// <param name="Quota">The service's metering counters when the answer carried them,
  /// otherwise null.</param>
  private sealed record Reply(int Status, string Body, QuotaUpdate? Quota, TimeSpan? RetryAfter);
}
