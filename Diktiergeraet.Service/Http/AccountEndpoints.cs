/*
 * Registers the HTTP API for public config, sign-up and login, sessions, account data, devices,
 * invites and admin functions on the WebApplication. Most account routes go through ForAccount or
 * ForAccountAsync, which call Authorize: the gate check first, then a per-account budget of 120
 * requests per minute. Only after that do they read a JSON body, capped at 4 KiB. Admin routes use
 * gate.RequireAdmin and never pass through Authorize, so this file sets no per-account limit for
 * them. Service methods return (value, failure) pairs, which Result turns into JSON with a status
 * code or into the failure response.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Diktiergeraet.Contracts;
using Diktiergeraet.Service.Accounts;
using Diktiergeraet.Service.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Diktiergeraet.Service.Http;

/// <summary>
/// Die nutzerbezogenen Endpunkte: Konten, Sitzungen, Geräte, Einladungen und Verwaltung.
/// </summary>
internal static class AccountEndpoints
{
    /// <summary>
    /// Cap passed to Api.ReadJsonAsync for every body this class reads: 4 * 1024 = 4096 bytes.
    /// </summary>
    const int MaxBodyBytes = 4 * 1024;

    /// <summary>Obergrenze je Konto: genug für Geräte und Telefon, zu wenig für eine Missbrauchsschleife.</summary>
    const int AccountRequestsPerMinute = 120;

    /// <summary>
    /// Each lambda gets its services through parameter injection at request time, so the services
    /// must be registered in the container before the app starts.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // Needs no authentication and reads no body. It combines static settings, runtime settings
        // and invite availability into one response.
        app.MapGet("/api/v1/config", (ServiceSettings settings, RuntimeSettings runtime, InviteService invites) =>
            Api.Json(new PublicConfigResponse(
                Endpoints.ServiceVersion,
                runtime.Registration,
                runtime.FreeMinutes,
                settings.PrivacyUrl,
                settings.ImprintUrl,
                settings.TermsUrl,
                invites.IsAvailable)));

        // Registration needs no gate. When ReadAsync yields null the route answers 400 through
        // Invalid; on success it answers 202 rather than 200.
        app.MapPost("/api/v1/accounts/register", async (HttpContext context, AccountService accounts) =>
        {
            var request = await ReadAsync<RegisterRequest>(context);
            // The client address is passed on so the account service can use it alongside the
            // request.
            return request is null ? Invalid() : Result(accounts.Register(request, Api.ClientAddress(context)), 202);
        });

        app.MapPost("/api/v1/accounts/login", async (HttpContext context, AccountService accounts) =>
        {
            var request = await ReadAsync<LoginRequest>(context);
            return request is null ? Invalid() : Result(accounts.Login(request, Api.ClientAddress(context)), 202);
        });

        // Unlike register and login, a successful verify answers with the default 200.
        app.MapPost("/api/v1/accounts/verify", async (HttpContext context, AccountService accounts) =>
        {
            var request = await ReadAsync<VerifyRequest>(context);
            return request is null ? Invalid() : Result(accounts.Verify(request, Api.ClientAddress(context)));
        });

        // The caller must pass Authorize first, which also counts this call against the account
        // budget. The bearer is then read again and handed to Refresh with the device id. A
        // missing bearer or a null refresh both give 401.
        app.MapPost("/api/v1/session/refresh", (HttpContext context, AccessGate gate, SessionService sessions) =>
            ForAccount(context, gate, caller =>
            {
                var parts = RequestAuthenticator.ReadBearer(context.Request);
                var refreshed = parts is null ? null : sessions.Refresh(caller.DeviceId, parts);
                return refreshed is null
                    ? Api.Fail(ApiFailure.Unauthorized)
                    : Api.Json(refreshed);
            }));

        // Only the calling device's id is passed, so this logs out the current device and not the
        // whole account.
        app.MapPost("/api/v1/session/logout", (HttpContext context, AccessGate gate, SessionService sessions) =>
            ForAccount(context, gate, caller =>
            {
                sessions.Logout(caller.DeviceId);
                return Results.NoContent();
            }));

        app.MapGet("/api/v1/account", (HttpContext context, AccessGate gate, AccountService accounts) =>
            ForAccount(context, gate, caller =>
            {
                // The token can verify while the account no longer exists, so a null lookup is
                // answered with 401.
                var account = accounts.Get(caller.Id);
                return account is null ? Api.Fail(ApiFailure.Unauthorized) : Api.Json(account);
            }));

        // Authorize runs before the body is read, so bodies from rejected callers are never
        // parsed.
        app.MapPatch("/api/v1/account", (HttpContext context, AccessGate gate, AccountService accounts) =>
            ForAccountAsync<AccountPatchRequest>(context, gate,
                (caller, request) => Result(accounts.Patch(caller.Id, request))));

        // DELETE here requires a JSON body. A null failure means success and gives 204; otherwise
        // the failure decides the response.
        app.MapDelete("/api/v1/account", (HttpContext context, AccessGate gate, AccountService accounts) =>
            ForAccountAsync<DeleteAccountRequest>(context, gate, (caller, request) =>
            {
                var failure = accounts.Delete(caller.Id, request);
                return failure is null ? Results.NoContent() : Api.Fail(failure);
            }));

        // Starting an email change answers 202, the same status as registration.
        app.MapPost("/api/v1/account/email", (HttpContext context, AccessGate gate, AccountService accounts) =>
            ForAccountAsync<EmailChangeRequest>(context, gate,
                (caller, request) => Result(accounts.StartEmailChange(caller.Id, request), 202)));

        app.MapPost("/api/v1/account/email/verify", (HttpContext context, AccessGate gate, AccountService accounts) =>
            ForAccountAsync<VerifyRequest>(context, gate,
                (caller, request) => Result(accounts.ConfirmEmailChange(caller.Id, request, Api.ClientAddress(context)))));

        app.MapGet("/api/v1/account/devices", (HttpContext context, AccessGate gate, SessionService sessions) =>
            ForAccount(context, gate, caller => Api.Json(sessions.Devices(caller.Id, caller.DeviceId))));

        // The deviceId comes from the route. On success the response is the updated device list,
        // not 204; an unknown device gives 404.
        app.MapDelete("/api/v1/account/devices/{deviceId}", (string deviceId, HttpContext context, AccessGate gate, SessionService sessions) =>
            ForAccount(context, gate, caller => sessions.Revoke(caller.Id, deviceId)
                ? Api.Json(sessions.Devices(caller.Id, caller.DeviceId))
                : Api.Error(404, "NOT_FOUND", "Dieses Gerät ist nicht bekannt.")));

        // JsonOrUnauthorized maps a null service result to 401, the same as a vanished account.
        app.MapGet("/api/v1/account/marketing-consent", (HttpContext context, AccessGate gate, AccountService accounts) =>
            ForAccount(context, gate, caller => JsonOrUnauthorized(accounts.GetMarketingConsent(caller.Id))));

        app.MapPut("/api/v1/account/marketing-consent", (HttpContext context, AccessGate gate, AccountService accounts) =>
            ForAccountAsync<MarketingConsentRequest>(context, gate,
                (caller, request) => JsonOrUnauthorized(accounts.SetMarketingConsent(caller.Id, request.Granted))));

        app.MapGet("/api/v1/account/usage", (HttpContext context, AccessGate gate, AccountService accounts) =>
            ForAccount(context, gate, caller => JsonOrUnauthorized(accounts.GetUsage(caller.Id))));

        // Clearing usage returns whatever ClearUsage yields as JSON, or 401 when it returns null.
        app.MapDelete("/api/v1/account/usage", (HttpContext context, AccessGate gate, AccountService accounts) =>
            ForAccount(context, gate, caller => JsonOrUnauthorized(accounts.ClearUsage(caller.Id))));

        app.MapGet("/api/v1/account/export", (HttpContext context, AccessGate gate,
                AccountService accounts, SessionService sessions, InviteService invites, TimeProvider time) =>
            ForAccount(context, gate, caller =>
            {
                // Version 2 ergänzt den Auszug um Nutzungsangabe und Werbeeinwilligung.
                var version = context.Request.Query["version"].ToString();
                // A missing query parameter arrives as "", so "", "1" and "2" are the only values
                // accepted. For example, ?version=3 gives 400 before any data is loaded.
                if (version is not ("" or "1" or "2"))
                {
                    return Invalid();
                }

                var account = accounts.Get(caller.Id);
                if (account is null)
                {
                    return Api.Fail(ApiFailure.Unauthorized);
                }

                var devices = sessions.Devices(caller.Id, caller.DeviceId);
                var usageByDay = accounts.UsageByDay(caller.Id);
                var invite = invites.Current(caller.Id);

                // Both "" and "1" produce the original export without usage and consent.
                if (version != "2")
                {
                    return Api.Json(new AccountExport(time.GetUtcNow(), account, devices, usageByDay, invite));
                }

                var usage = accounts.GetUsage(caller.Id);
                // Consent is only looked up when usage exists. If either is null the whole export
                // is refused with 401 instead of returning a partial V2.
                var consent = usage is null ? null : accounts.GetMarketingConsent(caller.Id);
                return usage is not null && consent is not null
                    ? Api.Json(new AccountExportV2(time.GetUtcNow(), account, usage, consent, devices, usageByDay, invite))
                    : Api.Fail(ApiFailure.Unauthorized);
            }));

        // GetOrCreate returns a (value, failure) pair, so Result handles both outcomes with a 200
        // on success.
        app.MapGet("/api/v1/account/invite", (HttpContext context, AccessGate gate, InviteService invites) =>
            ForAccount(context, gate, caller => Result(invites.GetOrCreate(caller.Id))));

        app.MapDelete("/api/v1/account/invite", (HttpContext context, AccessGate gate, InviteService invites) =>
            ForAccount(context, gate, caller =>
            {
                // Revoke returns nothing here. The response is whatever Current reports after the
                // revoke.
                invites.Revoke(caller.Id);
                return Api.Json(invites.Current(caller.Id));
            }));

        // RequireAdmin returns null for an admin and a rejection otherwise. Because of ??, the
        // admin call on the right runs only when the check passed.
        app.MapGet("/api/v1/admin/stats", (HttpContext context, AccessGate gate, AdminService admin) =>
            gate.RequireAdmin(context) ?? Api.Json(admin.Stats()));

        app.MapGet("/api/v1/admin/latency", (HttpContext context, AccessGate gate, LatencyRecorder latency) =>
            gate.RequireAdmin(context) ?? Api.Json(latency.Report()));

        app.MapGet("/api/v1/admin/accounts", (HttpContext context, AccessGate gate, AdminService admin) =>
            gate.RequireAdmin(context) ?? Api.Json(admin.Accounts()));

        app.MapGet("/api/v1/admin/settings", (HttpContext context, AccessGate gate, AdminService admin) =>
            gate.RequireAdmin(context) ?? Api.Json(admin.Settings()));

        app.MapPut("/api/v1/admin/settings", (HttpContext context, AccessGate gate, AdminService admin) =>
            ForAdminAsync<AdminSettingsRequest>(context, gate, request => Result(admin.UpdateSettings(request))));

        // accountId comes from the route. A null result from Block means no such account and gives
        // 404.
        app.MapPost("/api/v1/admin/accounts/{accountId}/block", (string accountId, HttpContext context, AccessGate gate, AdminService admin) =>
            ForAdminAsync<AdminBlockRequest>(context, gate, request =>
            {
                var account = admin.Block(accountId, request.Blocked);
                return account is null ? UnknownAccount() : Api.Json(account);
            }));

        app.MapPost("/api/v1/admin/accounts/{accountId}/grant", (string accountId, HttpContext context, AccessGate gate, AdminService admin) =>
            ForAdminAsync<AdminGrantRequest>(context, gate, request =>
            {
                // The failure is checked first, so it decides the response even when an account is
                // also returned.
                var (account, failure) = admin.Grant(accountId, request.Seconds);
                if (failure is not null)
                {
                    return Api.Fail(failure);
                }

                return account is null ? UnknownAccount() : Api.Json(account);
            }));

        app.MapGet("/api/v1/admin/invites", (HttpContext context, AccessGate gate, InviteService invites) =>
            gate.RequireAdmin(context) ?? Api.Json(invites.List()));

        app.MapPost("/api/v1/admin/invites", (HttpContext context, AccessGate gate, InviteService invites) =>
            ForAdminAsync<AdminInviteRequest>(context, gate, request => Result(invites.Create(request))));

        // Written out inline instead of via ForAdminAsync because this route reads no body.
        app.MapDelete("/api/v1/admin/invites/{code}", (string code, HttpContext context, AccessGate gate, InviteService invites) =>
        {
            var failure = gate.RequireAdmin(context);
            if (failure is not null)
            {
                return failure;
            }

            return invites.RevokeCode(code) ? Results.NoContent() : Api.Error(404, "NOT_FOUND", "Dieser Einladungscode ist nicht bekannt.");
        });
    }

    /// <summary>
    /// Shared 400 answer for bodies that ReadAsync returns as null and for unsupported export
    /// versions.
    /// </summary>
    static IResult Invalid() => Api.Error(400, "INVALID_REQUEST", "Die Anfrage entspricht nicht dem Vertrag.");

    static IResult JsonOrUnauthorized<T>(T? value) where T : class
        => value is null ? Api.Fail(ApiFailure.Unauthorized) : Api.Json(value);

    static IResult UnknownAccount() => Api.Error(404, "NOT_FOUND", "Dieses Konto ist nicht bekannt.");

    /// <summary>
    /// A null failure is taken to mean Value is set, which is what the ! asserts. Example:
    /// (account, null) with statusCode 202 gives JSON 202; (null, f) gives Api.Fail(f), whatever
    /// statusCode was passed.
    /// </summary>
    static IResult Result<T>((T? Value, ApiFailure? Failure) outcome, int statusCode = 200) where T : class
        => outcome.Failure is null ? Api.Json(outcome.Value!, statusCode) : Api.Fail(outcome.Failure);

    /// <summary>
    /// RequestAborted is passed so that reading stops when the client disconnects.
    /// </summary>
    static Task<T?> ReadAsync<T>(HttpContext context) where T : class
        => Api.ReadJsonAsync<T>(context.Request, MaxBodyBytes, context.RequestAborted);

    /// <summary>
    /// Prüft den Aufrufer und zählt seine Anfragen je Konto. Schlüssel ist die
    /// Konto-ID aus dem verifizierten Token.
    /// </summary>
    static (Caller? Caller, IResult? Rejection) Authorize(HttpContext context, AccessGate gate)
    {
        // When rejection is null, caller is assumed non-null, as the ! below relies on.
        var (caller, rejection) = gate.Require(context);
        if (rejection is not null)
        {
            return (null, rejection);
        }

        // The limiter is resolved per request from the request services. The key is built from the
        // verified account id, so all devices of one account share one budget. For example, the
        // 121st request inside one window is refused with the seconds left until reset.
        var limiter = context.RequestServices.GetRequiredService<RequestLimiter>();
        if (!limiter.TryAcquire($"account:{caller!.Id}", AccountRequestsPerMinute, Minute))
        {
            return (null, Api.Fail(ApiFailure.RateLimited(limiter.SecondsUntilReset(Minute), "Zu viele Anfragen. Bitte kurz warten.")));
        }

        return (caller, null);
    }

    /// <summary>
    /// Window used for both TryAcquire and SecondsUntilReset. As a static field it is initialised
    /// before Authorize first uses it, even though it is declared below.
    /// </summary>
    static readonly TimeSpan Minute = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The rejection, when present, is returned unchanged and work never runs.
    /// </summary>
    static IResult ForAccount(HttpContext context, AccessGate gate, Func<Caller, IResult> work)
    {
        var (caller, rejection) = Authorize(context, gate);
        return rejection ?? work(caller!);
    }

    /// <summary>
    /// Order matters: the caller is authorised and counted first, and only then is the body read
    /// and validated.
    /// </summary>
    static async Task<IResult> ForAccountAsync<T>(HttpContext context, AccessGate gate, Func<Caller, T, IResult> work) where T : class
    {
        var (caller, rejection) = Authorize(context, gate);
        if (rejection is not null)
        {
            return rejection;
        }

        var request = await ReadAsync<T>(context);
        return request is null ? Invalid() : work(caller!, request);
    }

    /// <summary>
    /// Admin variant: it checks RequireAdmin and then reads the body, with no per-account counting
    /// and no Caller passed to work.
    /// </summary>
    static async Task<IResult> ForAdminAsync<T>(HttpContext context, AccessGate gate, Func<T, IResult> work) where T : class
    {
        var rejection = gate.RequireAdmin(context);
        if (rejection is not null)
        {
            return rejection;
        }

        var request = await ReadAsync<T>(context);
        return request is null ? Invalid() : work(request);
    }
}
