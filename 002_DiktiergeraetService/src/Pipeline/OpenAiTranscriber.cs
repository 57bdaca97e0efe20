using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

using Diktiergeraet.Core.Models;
using Diktiergeraet.Core.Pipeline;
using Diktiergeraet.Service.Configuration;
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
        // A single instance for all calls avoids socket exhaustion, and the pooled lifetime picks
        // up DNS changes.
        var client = new HttpClient(new SocketsHttpHandler
        {
            // Verbindungen aus dem Pool werden nach zehn Minuten erneuert.
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            ConnectTimeout = TimeSpan.FromSeconds(15),
            AllowAutoRedirect = false
        })
        {
            // No overall timeout here, so long uploads are not cut off; any limit must come from
            // the caller's cancellation.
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
    private readonly ILoggerFactory _logger;

    public ProviderFactory(ServiceSettings settings, KeyVault keyVault, PromptAssets assets,
                           OpenAiHttpClient http, ILoggerFactory loggers)
    {
        _settings = settings;
        _keyVault = keyVault;
        _assets = assets;
        _http = http;
        _logger = loggers;
    }

    /// <summary>Der wirksame Betriebsmodus: "mock" oder "openai".</summary>
    public string Mode => _settings.ProviderMode == "mock" ? "mock"
                                 : "openai";

    public (ITranscriber transcriber, IFormatter formatter) Create()
    {
        if (Mode == "mock")
        {
            return (new MockTranscriber(_settings.MockTranscript,
                                        TimeSpan.FromMilliseconds(_settings.MockDelayMilliseconds)),
                    new MockFormatter());
        }

        // The key is fetched on every Create, so a stored or deleted key takes effect on the next
        // run without a restart.
        var key = _keyVault.GetKey() ?? throw new ProviderException(
            ProviderFailure.KeyMissing, "Es ist kein OpenAI-Schlüssel hinterlegt.");

        var options = new OpenAiOptions
        {
            BaseUrl = _settings.OpenAiBaseUrl,
            TranscriptionModel = _settings.TranscriptionModel,
            FormatModel = _settings.FormatModel,
            FormatSystemPrompt = _assets.FormatSystemPrompt,
            ReasoningEffort = _settings.FormatReasoningEffort,
            ArrayStyle = _settings.TranscriptionArrayStyle
        };

        return (new OpenAiTranscriber(_http.Client, options, key,
                                      _logger.CreateLogger<OpenAiTranscriber>()),
                new OpenAiFormatter(_http.Client, options, key));
    }
}
