using System.Diagnostics;
using System.Globalization;
using Diktiergeraet.Contracts;
using Diktiergeraet.Core.Pipeline;
using Diktiergeraet.Service.Accounts;
using Diktiergeraet.Service.OpenAi;
using Diktiergeraet.Service.Pipeline;
using Diktiergeraet.Service.Security;
using Diktiergeraet.Service.Usage;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Diktiergeraet.Service.Http;

/// <summary>
/// Die Pfade des Dienstes: Lebenszeichen, Zustand, Diktat und seine Stufe, im persönlichen
/// Betrieb der OpenAI-Schlüssel. Kopplung und Konten hängen sich hier ein.
/// </summary>
public static partial class Endpoints
{
    /// <summary>Die Version aus dem Build (Major.Minor.Patch).</summary>
    public static string ServiceVersion { get; } = typeof(Endpoints).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    static readonly TimeSpan Minute = TimeSpan.FromMinutes(1);

    /// <summary>Obergrenze für den Rumpf der Schlüssel-Route.</summary>
    const int MaxKeyBodyBytes = 4 * 1024;

    /// <summary>Die Modell-Liste kostet nichts; länger als das wartet das Einstellungsfenster nicht.</summary>
    static readonly TimeSpan KeyCheckTimeout = TimeSpan.FromSeconds(15);

    public static void Map(WebApplication app)
    {
        // Ohne Anmeldung: sagt nur, dass der Dienst läuft, und in welcher Version.
        app.MapGet("/api/v1/health", () => Api.Json(new HealthResponse("ok", ServiceVersion)));

        app.MapGet("/api/v1/status", (HttpContext context, AccessGate gate, StatusReporter status) =>
            gate.RequireLocal(context) ?? Api.Json(status.Current()));

        app.MapPost("/api/v1/dictations", DictateAsync);

        app.MapGet("/api/v1/dictations/{clientSessionId}/phase", (string clientSessionId, HttpContext context,
                                                                 AccessGate gate, RequestLimiter limiter, PhaseBoard phases) =>
        {
            var (caller, rejection) = gate.Require(context);
            if (rejection is not null) return rejection;
            // This runs before the limiter, so an overlong id is refused without using the
            // caller's quota. The limiter key includes the caller kind, so ids of different kinds
            // never share a bucket.
            if (clientSessionId.Length > DictationPhases.MaxSessionIdLength)
                return Api.Error(400, ErrorCodes.InvalidRequest, "Die Sitzungskennung ist zu lang.");
            // Der Client fragt während eines Diktats etwa alle 400 ms; das Kontingent gilt je Aufrufer.
            if (!limiter.TryAcquire($"phase:{caller!.Kind}:{caller.Id}", DictationPhases.RequestsPerMinute, Minute))
                return Api.Fail(ApiFailure.RateLimited(limiter.SecondsUntilReset(Minute)));
            return Api.Json(new DictationPhaseResponse(phases.Phase(caller, clientSessionId)));
        });

        MapOpenAiKey(app);
        MapPairing(app);
        // Konten, Sitzungen, Einladungen und Verwaltung gibt es nur im Serverbetrieb.
        if (app.Services.GetRequiredService<ServiceSettings>().IsServerMode) AccountEndpoints.Map(app);
    }

    /// <summary>
    /// Ein Diktat: Aufrufer prüfen, Hochladung lesen und prüfen, Last und Tagesgrenze begrenzen,
    /// dann erkennen und formatieren. Die Stufen stehen auf der <see cref="PhaseBoard"/>, die
    /// Schrittzeiten gehen an den <see cref="LatencyRecorder"/> und in <c>Server-Timing</c>.
    /// </summary>
    static async Task<IResult> DictateAsync(HttpContext context, AccessGate gate, RequestLimiter limiter,
        ServiceSettings settings, LoadGate load, AudioBudget budget, PhaseBoard phases, IProviderFactory providers,
        PipelineOptions options, LatencyRecorder latency, ILoggerFactory loggers)
    {
        // The clock starts before the access check, so uploadMs also covers authentication and
        // rate limiting, not only reading the body.
        var clock = Stopwatch.StartNew();
        var (caller, rejection) = gate.Require(context);
        if (rejection is not null) return rejection;
        // The rate limit is checked before the upload is read, so a refused caller's body is never
        // parsed.
        if (!limiter.TryAcquire($"dictation:{caller!.Kind}:{caller.Id}", settings.DictationsPerMinute, Minute))
            return Api.Fail(ApiFailure.RateLimited(limiter.SecondsUntilReset(Minute)));

        DictationMetadata metadata;
        List<ReadOnlyMemory<byte>> segments;
        double seconds;
        try
        {
            (string json, segments) = await DictationUpload.ReadAsync(context.Request, options, context.RequestAborted);
            metadata = ContractJson.TryDeserialize<DictationMetadata>(json)
                ?? throw new DictationRequestException(ErrorCodes.InvalidRequest, "Die Metadaten sind ungültig.");
            seconds = DictationPipeline.ValidateSegments(metadata, segments, options);
        }
        catch (DictationRequestException ex)
        {
            // Only PayloadTooLarge maps to 413. Every other request error is 400.
            return Api.Error(ex.ErrorCode == ErrorCodes.PayloadTooLarge ? 413 : 400, ex.ErrorCode, ex.Message);
        }
        // Kestrels 413 (BadHttpRequestException ist eine IOException) geht an den Handler in dictation-service.cs.
        catch (Exception ex) when (ex is InvalidDataException or IOException and not BadHttpRequestException { StatusCode: 413 })
        {
            return Api.Error(400, ErrorCodes.InvalidRequest, "Der Upload ist beschädigt.");
        }
        long uploadMs = clock.ElapsedMilliseconds;

        // The slot is held until the method returns, through transcription and formatting. A null
        // slot means none was granted.
        using var slot = await load.EnterAsync(context.RequestAborted);
        if (slot is null)
            return Api.Fail(new ApiFailure(503, ErrorCodes.ServerOverloaded,
                "Der Dienst ist gerade ausgelastet. Bitte gleich noch einmal versuchen.", LoadGate.RetryAfterSeconds));
        long queueMs = clock.ElapsedMilliseconds - uploadMs;

        // Budget refusals return before the try block, so the refund in finally does not run for
        // them. Once TryReserve passes, every exit before done is set refunds the seconds,
        // including a quota refusal below.
        switch (budget.TryReserve(seconds))
        {
            case BudgetCheck.DailyLimitReached:
                return Api.Error(429, ErrorCodes.BudgetExceeded, "Die Tagesgrenze für Diktate ist erreicht. Morgen geht es weiter.");
            case BudgetCheck.MonthlyLimitReached:
                return Api.Error(429, ErrorCodes.BudgetExceeded, "Die Monatsgrenze für Diktate ist erreicht.");
        }

        using var phase = phases.Begin(caller, metadata.ClientSessionId);
        // Im Serverbetrieb zählt das Minutenguthaben des Kontos: vorher reservieren, danach abbuchen oder freigeben.
        var ledger = settings.IsServerMode ? context.RequestServices.GetRequiredService<QuotaLedger>() : null;
        Reservation? reservation = null;
        // This stays InternalError unless a provider failure sets it, so an unexpected exception
        // still releases the reservation under that code.
        var error = ErrorCodes.InternalError;
        var done = false;
        try
        {
            if (ledger is not null)
            {
                var (reserved, refused, quota) = ledger.Reserve(caller.Id, metadata.ClientSessionId, seconds,
                    QuotaLedger.AudioHash(segments), metadata.Platform, context.Request.Headers[QuotaHeaders.AppVersion].ToString());
                if (refused is not null)
                {
                    ledger.CountError(refused.Code);
                    // Only a 402 refusal carries the quota headers; other refusals go out without
                    // them.
                    return refused.Status == 402 ? WithQuota(Api.Fail(refused), quota) : Api.Fail(refused);
                }
                reservation = reserved;
            }
            var (transcriber, formatter) = providers.Create();
            // phase.Enter is passed in so the pipeline moves the phase board as it runs. The phase
            // ends when the using scope is left.
            var outcome = await new DictationPipeline(transcriber, formatter, options)
                .RunAsync(metadata, segments, context.RequestAborted, phase.Enter);
            var sample = new LatencySample(queueMs, uploadMs, outcome.Metrics.TranscribeMilliseconds,
                (transcriber as IFirstByteTiming)?.FirstByteMilliseconds, outcome.Metrics.FormatMilliseconds,
                clock.ElapsedMilliseconds);
            latency.Record(seconds, sample);
            // This is set only after the latency is recorded. From here on, finally neither
            // refunds nor releases.
            done = true;
            IResult answer = new WithHeaders(Api.Json(outcome.Result), ("Server-Timing", sample.ToServerTiming()));
            return reservation is null ? answer : WithQuota(answer, ledger!.Commit(reservation, clock.ElapsedMilliseconds));
        }
        catch (ProviderException ex)
        {
            loggers.CreateLogger("Diktiergeraet.Service.Http.Endpoints")
                .LogWarning("Diktat fehlgeschlagen: {Failure} (HTTP {Status})", ex.Failure, ex.StatusCode);
            var failure = ex.Failure switch
            {
                ProviderFailure.RateLimited => new ApiFailure(503, ErrorCodes.SpeechServiceBusy,
                    "Die Spracherkennung ist gerade ausgelastet. Bitte gleich noch einmal versuchen.", LoadGate.RetryAfterSeconds),
                ProviderFailure.Timeout => new ApiFailure(504, ErrorCodes.UpstreamTimeout, "Die Spracherkennung hat nicht rechtzeitig geantwortet."),
                ProviderFailure.Auth => new ApiFailure(502, ErrorCodes.UpstreamAuth, "Der OpenAI-Schlüssel fehlt oder wurde abgelehnt."),
                _ => new ApiFailure(502, ErrorCodes.UpstreamUnavailable, "Die Spracherkennung ist gerade nicht verfügbar."),
            };
            // The code is kept so that finally releases the reservation and counts the error under
            // the provider's failure code.
            error = failure.Code;
            return Api.Fail(failure);
        }
        finally
        {
            // Nicht diktierter Ton zählt nicht gegen die Grenzen.
            if (!done) budget.Refund(seconds);
            if (!done && reservation is not null)
            {
                ledger!.Release(reservation, error);
                ledger.CountError(error);
            }
        }
    }

    /// <summary>Die Zähler des Minutenguthabens (<see cref="QuotaHeaders"/>), wie der AccountClient sie liest.</summary>
    static IResult WithQuota(IResult inner, QuotaSnapshot quota)
    {
        // Invariant culture keeps the numbers independent of the server's regional settings.
        var headers = new List<(string, string)>
        {
            (QuotaHeaders.GrantedSeconds, quota.GrantedSeconds.ToString(CultureInfo.InvariantCulture)),
            (QuotaHeaders.RemainingSeconds, quota.RemainingSeconds.ToString(CultureInfo.InvariantCulture)),
        };
        // The warning header is sent only when a warning value is present.
        if (quota.WarningMinutes is { } minutes)
            headers.Add((QuotaHeaders.WarningMinutes, minutes.ToString(CultureInfo.InvariantCulture)));
        return new WithHeaders(inner, [.. headers]);
    }

    /// <summary>Der OpenAI-Schlüssel im persönlichen Betrieb: hinterlegen, löschen, prüfen.</summary>
    static void MapOpenAiKey(WebApplication app)
    {
        app.MapPut("/api/v1/openai-key", async (HttpContext context, AccessGate gate, KeyVault vault, StatusReporter status) =>
        {
            if (gate.RequireLocal(context) is { } denied) return denied;
            var request = await Api.ReadJsonAsync<ApiKeyRequest>(context.Request, MaxKeyBodyBytes, context.RequestAborted);
            // A missing body, a missing key and a malformed key all get the same 400.
            if (request?.ApiKey is not { } key || !KeyVault.LooksLikeApiKey(key))
                return Api.Error(400, ErrorCodes.InvalidRequest, "Das sieht nicht wie ein OpenAI-Schlüssel aus.");
            // This runs before Store, so where protected storage is unavailable nothing is written
            // and the client is told to use OPENAI_API_KEY instead.
            if (!vault.CanStore)
                return Api.Error(409, "KEY_STORE_UNAVAILABLE",
                    "Auf diesem System kann der Schlüssel nicht verschlüsselt gespeichert werden. Bitte OPENAI_API_KEY in der Umgebung oder in der .env-Datei setzen.");
            vault.Store(key);
            return Api.Json(status.Current());
        });

        app.MapDelete("/api/v1/openai-key", (HttpContext context, AccessGate gate, KeyVault vault, StatusReporter status) =>
        {
            if (gate.RequireLocal(context) is { } denied) return denied;
            // The reply is the current status whether or not a key was stored.
            vault.Delete();
            return Api.Json(status.Current());
        });

        app.MapPost("/api/v1/openai-key/check", async (HttpContext context, AccessGate gate, IProviderFactory providers,
                                                      KeyVault vault, ServiceSettings settings, OpenAiHttpClient http) =>
        {
            if (gate.RequireLocal(context) is { } denied) return denied;
            // In mock mode no request goes to OpenAI.
            if (providers.Mode == "mock")
                return Api.Json(new KeyCheckResponse("MOCK", "Der Dienst läuft mit dem Mock-Anbieter; ein OpenAI-Schlüssel wird nicht gebraucht."));
            if (vault.GetKey() is not { } key)
                return Api.Json(new KeyCheckResponse("MISSING", "Es ist kein OpenAI-Schlüssel hinterlegt."));
            // Every outcome, a rejected key included, is answered with 200 and the result in the
            // status field. Only Auth failures count as REJECTED.
            try
            {
                // Die Modell-Liste kostet nichts und verlangt einen gültigen Schlüssel.
                using var _ = await OpenAiHttp.SendAsync(http.Client,
                    new HttpRequestMessage(HttpMethod.Get, settings.OpenAiBaseUrl + "/v1/models"), key, KeyCheckTimeout,
                    context.RequestAborted);
                return Api.Json(new KeyCheckResponse("OK", "OpenAI hat den Schlüssel angenommen."));
            }
            catch (ProviderException ex) when (ex.Failure == ProviderFailure.Auth)
            {
                return Api.Json(new KeyCheckResponse("REJECTED", "OpenAI hat den Schlüssel abgelehnt. Bitte den Schlüssel prüfen."));
            }
            catch (ProviderException ex)
            {
                return Api.Json(new KeyCheckResponse("UNAVAILABLE", "Die Prüfung ist nicht gelungen: " + ex.Message));
            }
        });
    }
}
