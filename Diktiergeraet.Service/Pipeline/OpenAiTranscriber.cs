/*
 * Builds the pipeline steps for each run and sends speech segments to an OpenAI-style
 * transcription endpoint. A single long-lived HttpClient wrapper is shared by every transcriber
 * and formatter the factory creates, so connections are reused across runs. The factory chooses
 * mock or OpenAI steps from the settings. For OpenAI it reads the key from the vault and packs the
 * settings and the formatter system prompt into one options object used by both steps. The
 * transcriber posts one multipart form per segment and records when the first response byte of its
 * first call arrived.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

using Diktiergeraet.Core.Pipeline;
using Diktiergeraet.Service.Http;
using Diktiergeraet.Service.OpenAi;
using Diktiergeraet.Service.Security;

using Microsoft.Extensions.Logging;

namespace Diktiergeraet.Service.Pipeline;

/// <summary>Der gemeinsame HTTP-Klient für alle Aufrufe bei OpenAI.</summary>
/// <remarks>Der Klient wird für die gesamte Lebenszeit des Backends angelegt. Damit werden Verbindungen über die Anfragen hinweg wiederverwendet.</remarks>
public sealed class OpenAiHttpClient : IDisposable
{
    public OpenAiHttpClient(HttpClient client)
    {
        Client = client;
    }

    public HttpClient Client { get; }

    public static OpenAiHttpClient CreateDefault()
    {
        // Redirects are not followed and connecting gives up after 15 seconds; pooled connections
        // are replaced every ten minutes.
        var client = new HttpClient(new SocketsHttpHandler
        {
            // Verbindungen aus dem Pool werden nach zehn Minuten erneuert.
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            ConnectTimeout = TimeSpan.FromSeconds(15),
            AllowAutoRedirect = false
        })
        {
            // The client itself never times out; the limit for each call is passed separately to
            // OpenAiHttp.SendAsync as TranscriptionTimeout.
            Timeout = Timeout.InfiniteTimeSpan
        };
        return new OpenAiHttpClient(client);
    }

    public void Dispose() => Client.Dispose();
}

/// <summary>Legt für jeden Lauf die passenden Pipeline-Schritte an.</summary>
public sealed class ProviderFactory : IProviderFactory
{
    private readonly ServiceSettings _settings;
    private readonly KeyVault _keyVault;
    private readonly PromptAssets _assets;
    private readonly OpenAiHttpClient _http;
    private readonly ILoggerFactory _loggers;

    public ProviderFactory(ServiceSettings settings, KeyVault keyVault, PromptAssets assets,
                           OpenAiHttpClient http, ILoggerFactory loggers)
    {
        _settings = settings;
        _keyVault = keyVault;
        _assets = assets;
        _http = http;
        _loggers = loggers;
    }

    /// <summary>Der wirksame Betriebsmodus: "mock" oder "openai".</summary>
    public string Mode => _settings.ProviderMode == "mock" ? "mock"
                                 : "openai";

    /// <summary>
    /// The mock branch needs no key. Mode compares ordinally, so a ProviderMode of "Mock" or "MOCK"
    /// selects the OpenAI branch.
    /// </summary>
    public (ITranscriber Transcriber, IFormatter Formatter) Create()
    {
        if (Mode == "mock")
        {
            return (new MockTranscriber(_settings.MockTranscript,
                                        TimeSpan.FromMilliseconds(_settings.MockDelayMilliseconds)),
                    new MockFormatter());
        }

        // Without a key the run fails with an Auth failure before any HTTP request is made.
        var key = _keyVault.GetKey() ?? throw new ProviderException(
            ProviderFailure.Auth, "Es ist kein OpenAI-Schlüssel hinterlegt.");

        var options = new OpenAiOptions
        {
            BaseUrl = _settings.OpenAiBaseUrl,
            TranscriptionModel = _settings.TranscriptionModel,
            FormatModel = _settings.FormatModel,
            FormatSystemPrompt = _assets.FormatSystemPrompt,
            ReasoningEffort = _settings.FormatReasoningEffort,
            ArrayStyle = _settings.TranscriptionArrayStyle
        };

        // Both steps share the same HttpClient, options and key. Each call creates fresh
        // instances, so timing state never leaks between runs.
        return (new OpenAiTranscriber(_http.Client, options, key,
                                      _loggers.CreateLogger<OpenAiTranscriber>()),
                new OpenAiFormatter(_http.Client, options, key));
    }
}

/// <summary>
/// Die Spracherkennung über <c>{BaseUrl}/v1/audio/transcriptions</c>: ein Aufruf je Segment,
/// die Antwort <c>{"text": …}</c> ist das Transkript.
/// </summary>
public sealed class OpenAiTranscriber : ITranscriber, IFirstByteTiming
{
    private readonly HttpClient _http;
    private readonly OpenAiOptions _options;
    private readonly string _apiKey;
    private readonly ILogger<OpenAiTranscriber> _logger;
    /// <summary>
    /// Set once through ??= in the first-byte callback, so later segments of the same run do not
    /// overwrite it.
    /// </summary>
    private long? _firstByte;

    public OpenAiTranscriber(HttpClient http, OpenAiOptions options, string apiKey, ILogger<OpenAiTranscriber> logger)
    {
        _http = http;
        _options = options;
        _apiKey = apiKey;
        _logger = logger;
    }

    /// <summary>Millisekunden bis zum ersten Antwortbyte der ersten Erkennung dieses Laufs.</summary>
    public long? FirstByteMilliseconds => _firstByte;

    public async Task<string> TranscribeAsync(ReadOnlyMemory<byte> wav, TranscriptionHints hints, CancellationToken cancellationToken)
    {
        var form = new MultipartFormDataContent();
        var file = new ReadOnlyMemoryContent(wav);
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(file, "file", "audio.wav");
        form.Add(new StringContent(_options.TranscriptionModel), "model");
        // "de-AT" wird zu "de"; die Erkennung kennt nur die Sprache.
        var language = hints.Locale.Split('-', '_')[0].Trim().ToLowerInvariant();
        form.Add(new StringContent(language.Length > 0 ? language : "de"), "language");
        form.Add(new StringContent("json"), "response_format");
        // With ArrayStyle "brackets" the field is named "include[]", otherwise "include"; the
        // value is always "logprobs".
        form.Add(new StringContent("logprobs"), _options.ArrayStyle == "brackets" ? "include[]" : "include");
        // Keywords are appended after "\nBegriffe: ", joined with ", ". Trim drops the leading
        // newline when Prompt is empty, so Prompt "" and Keywords [A, B] give "Begriffe: A, B".
        // Without keywords, Prompt is sent untrimmed.
        var prompt = hints.Keywords.Count == 0 ? hints.Prompt
            : (hints.Prompt + "\nBegriffe: " + string.Join(", ", hints.Keywords)).Trim();
        // An empty prompt leaves the field out entirely instead of sending an empty value.
        if (prompt.Length > 0)
        {
            form.Add(new StringContent(prompt), "prompt");
        }

        var request = new HttpRequestMessage(HttpMethod.Post, _options.BaseUrl + "/v1/audio/transcriptions") { Content = form };
        // Started just before sending, so the first-byte time includes upload of the audio.
        var clock = Stopwatch.StartNew();
        try
        {
            using var doc = await OpenAiHttp
                .SendAsync(_http, request, _apiKey, _options.TranscriptionTimeout, cancellationToken,
                           () => _firstByte ??= clock.ElapsedMilliseconds)
                .ConfigureAwait(false);
            // Only a JSON object with a string "text" property counts as a result; an empty string
            // is returned as is. Anything else becomes an InvalidOutput failure.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("text", out var text)
                && text.ValueKind == JsonValueKind.String
                    ? text.GetString()!
                    : throw new ProviderException(ProviderFailure.InvalidOutput, "Die Erkennungsantwort enthält keinen Text.");
        }
        catch (ProviderException ex)
        {
            // Only ProviderException is logged here, with its failure kind and HTTP status; the
            // bare throw keeps the original stack trace.
            _logger.LogWarning("Spracherkennung fehlgeschlagen: {Failure} (HTTP {Status})", ex.Failure, ex.StatusCode);
            throw;
        }
    }
}
