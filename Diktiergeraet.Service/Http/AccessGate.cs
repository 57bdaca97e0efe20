using System.Security.Cryptography;
using System.Text;
using Diktiergeraet.Service.Accounts;
using Diktiergeraet.Service.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Diktiergeraet.Service.Http;

/// <summary>
/// Die Prüfungen, die die Pfade bekommen – getrennt von den Pfaden selbst, weil sie im
/// Server-Betrieb andere sind (Sitzung statt Inhaberschlüssel).
/// </summary>
public sealed class AccessGate
{
    private readonly IServiceProvider _services;
    private readonly RequestLimiter _limiter;
    private readonly ServiceSettings _settings;

    /// <summary>
    /// Die kürzeste Verwaltungs-Kennung, die gelten darf.
    /// </summary>
    public const int MinAdminTokenLength = 32;

    public AccessGate(IServiceProvider services, RequestLimiter limiter, ServiceSettings settings)
    {
        _services = services;
        _limiter = limiter;
        _settings = settings;
    }

    /// <summary>
    /// Wie viele fehlgeschlagene Prüfungen einer Adresse je Minute erlaubt sind, bevor sie
    /// warten muss. Aufrufe vom PC selbst werden weder gezählt noch gesperrt.
    /// </summary>
    private const int MaxFailuresPerMinute = 20;

    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Lässt den Aufruf auf dem regulären Weg zu. Im Einzelbetrieb bleibt das die
    /// Inhaber-Prüfung; im Server-Betrieb zählt die Sitzung aus dem Bearer-Kopf.
    /// </summary>
    public (Caller? Caller, IResult? Failure) Require(HttpContext context)
    {
        // Checked first, so an address over its failure limit is turned away without a session or
        // key check.
        if (IsBlocked(context))
        {
            return (null, Api.TooManyRequests());
        }

        if (_settings.IsServerMode)
        {
            SessionAuth auth = _services.GetRequiredService<SessionService>()
                .Authenticate(RequestAuthenticator.ReadBearer(context.Request));
            return auth.State switch
            {
                SessionState.Ok => (new Caller(CallerKind.Account, auth.AccountId, auth.DeviceId), null),
                SessionState.Blocked => (null, Api.Fail(ApiFailure.Blocked)),
                _ => (null, Count(context, Api.Fail(ApiFailure.Unauthorized))),
            };
        }

        Caller? caller = _services.GetRequiredService<RequestAuthenticator>().Authenticate(context);
        return caller is null
            ? (null, Count(context, Api.Unauthorized()))
            : (caller, null);
    }

    /// <summary>
    /// Lässt nur den berechtigten Aufruf am PC selbst zu; <c>null</c> heißt zugelassen.
    /// Im Server-Betrieb gibt es diesen Weg nicht.
    /// </summary>
    public IResult? RequireLocal(HttpContext context)
    {
        if (_settings.IsServerMode)
        {
            return Api.NotFound();
        }

        // The loopback check comes before the key check, so remote callers get 403 even with a
        // valid key.
        if (!RequestAuthenticator.IsLoopback(context))
        {
            return Api.Error(403, "FORBIDDEN", "Dieser Aufruf ist nur am PC selbst erlaubt.");
        }

        return _services.GetRequiredService<RequestAuthenticator>().IsLocalCaller(context)
            ? null
            : Api.Unauthorized();
    }

    /// <summary>
    /// Prüft eine Anfrage mit der <em>Verwaltungs-Kennung</em> aus dem Bearer-Kopf;
    /// <c>null</c> heißt zugelassen.
    ///
    /// <para>Im Einzelbetrieb oder ohne ausreichend lange Kennung gibt es diesen Weg nicht,
    /// die Antwort ist dann die eines unbekannten Pfads. Fehlt die Kennung oder passt sie
    /// nicht, wird der Fehlschlag gezählt.</para>
    /// </summary>
    public IResult? RequireAdmin(HttpContext context)
    {
        // A short or empty admin token switches the route off entirely, and the reply looks like
        // an unknown path.
        if (!_settings.IsServerMode || _settings.AdminToken.Length < MinAdminTokenLength)
        {
            return Api.NotFound();
        }

        if (IsBlocked(context))
        {
            return Api.TooManyRequests();
        }

        string? provided = RequestAuthenticator.ReadBearer(context.Request);
        // Both sides are hashed to equal 32-byte values so FixedTimeEquals compares equal lengths
        // and the time taken does not depend on the token length.
        bool matches = provided is not null
            && CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(Encoding.UTF8.GetBytes(provided)),
                SHA256.HashData(Encoding.UTF8.GetBytes(_settings.AdminToken)));
        return matches ? null : Count(context, Api.Unauthorized());
    }

    /// <summary>
    /// Loopback callers are never blocked; this matches Count, which never records them.
    /// </summary>
    internal bool IsBlocked(HttpContext context) =>
        !RequestAuthenticator.IsLoopback(context)
        && _limiter.IsExhausted("authfail:" + Api.ClientAddress(context), MaxFailuresPerMinute, Window);

    /// <summary>
    /// Returns the given failure unchanged, so a call can record the failure and reply in one
    /// expression.
    /// </summary>
    internal IResult Count(HttpContext context, IResult failure)
    {
        if (!RequestAuthenticator.IsLoopback(context))
        {
            // The return value is ignored; the call is only there to add one failure in the
            // window, and blocking happens on the next IsBlocked.
            _limiter.TryAcquire("authfail:" + Api.ClientAddress(context), MaxFailuresPerMinute, Window);
        }

        return failure;
    }
}
