/*
 * Runs the service with the openai provider and checks transcription, formatting, the key check,
 * error mapping and minute accounting. Most tests use an OpenAiStandIn process that is started
 * once per test class; one test uses a one-shot HttpListener instead. OpenAiStandIn gets a free
 * port and the expected key as arguments and is polled until it answers. StartService then starts
 * a fresh service per test, with its OpenAI base URL and key pointing at that process. The fixture
 * kills the process tree when the class is done.
 */
using System.Net;
using System.Text;
using Diktiergeraet.Contracts;
using Diktiergeraet.Core.Client;

namespace Diktiergeraet.Tests.Service;

/// <summary>The OpenAI stand-in from stubs/ as a process; services started here point at it.</summary>
public sealed class OpenAiStandIn : IDisposable
{
    public const string Key = "sk-standin-0123456789abcdefghij";
    readonly System.Diagnostics.Process _process;
    readonly string _baseUrl;

    public OpenAiStandIn()
    {
        var port = RunningService.FreePort();
        _baseUrl = $"http://127.0.0.1:{port}";
        var output = new StringBuilder();
        _process = RunningService.Launch("OpenAiStandIn.dll", [port.ToString(), Key], new(), output);
        using var http = new HttpClient();
        // Up to 300 tries 100 ms apart, about 30 seconds in all; any HTTP answer ends the wait,
        // whatever its status, while a refused connection surfaces as AggregateException from
        // Wait. If the process exits first, the loop stops and the collected output goes into the
        // exception.
        for (var attempt = 0; attempt < 300 && !_process.HasExited; attempt++)
        {
            try { http.GetAsync(_baseUrl + "/v1/models").Wait(); return; }
            catch (AggregateException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("The stand-in did not start:\n" + output);
    }

    /// <summary>
    /// A null formatModel removes OPENAI_FORMAT_MODEL from the service's environment instead of
    /// setting it to an empty value.
    /// </summary>
    public RunningService StartService(string key = Key, string? formatModel = null) => RunningService.Start(new()
    {
        ["DICTATION_PROVIDER"] = "openai",
        ["OPENAI_BASE_URL"] = _baseUrl,
        ["OPENAI_API_KEY"] = key,
        ["OPENAI_FORMAT_MODEL"] = formatModel,
    });

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, and the wait afterwards is bounded to 5 seconds.
        _process.Kill(true);
        _process.WaitForExit(5000);
    }
}

public sealed class OpenAiProviderTests(OpenAiStandIn standIn) : IClassFixture<OpenAiStandIn>
{
    [Fact]
    public async Task DictationRunsThroughTranscriptionAndFormatting()
    {
        using var service = standIn.StartService();
        using var client = new BackendClient(service.BaseUrl, service.DataDirectory);

        // The 2-second tone is sent over the raw route so that its Server-Timing header can be
        // read; the silent second goes through BackendClient.
        using var response = await service.Http.PostAsync("/api/v1/dictations", RunningService.DictationForm("openai-1", RunningService.ToneWav(2)));
        var silent = await client.DictateAsync(Metadata(), [RunningService.ToneWav(1, silent: true)], CancellationToken.None);
        var check = await client.CheckOpenAiKeyAsync(CancellationToken.None);

        var result = ContractJson.TryDeserialize<DictationResult>(await response.Content.ReadAsStringAsync())!;
        // The expected text states the tone length, so the 2-second tone yields 2,0 in it.
        Assert.Equal("Die Aufnahme enthält 2,0 Sekunden Sprache.", result.FormattedText);
        Assert.Equal(Confidence.High, result.Confidence);
        Assert.Contains("stt-ttfb;dur=", response.Headers.GetValues("Server-Timing").Single());
        // OperatingStates.FromResult turns the result of the silent recording into the
        // RecordingEmpty state.
        Assert.Equal(OperatingStates.RecordingEmpty, OperatingStates.FromResult(silent));
        Assert.Equal("OK", check.Result);
    }

    [Fact]
    public async Task WrongKeyIsAnUpstreamAuthError_TheCheckRefusesIt_AndNoMinutesAreCounted()
    {
        // The key differs from OpenAiStandIn.Key, so the upstream refuses the service's requests.
        using var service = standIn.StartService(key: "sk-wrong-0123456789abcdefghij");
        using var client = new BackendClient(service.BaseUrl, service.DataDirectory);

        var failure = await Assert.ThrowsAsync<BackendException>(
            () => client.DictateAsync(Metadata(), [RunningService.ToneWav(1)], CancellationToken.None));
        var check = await client.CheckOpenAiKeyAsync(CancellationToken.None);
        var status = await client.GetStatusAsync(CancellationToken.None);

        // A rejected upstream key maps to 502 with UpstreamAuth, and the failed dictation adds
        // nothing to today's audio minutes.
        Assert.Equal((502, ErrorCodes.UpstreamAuth), (failure.StatusCode, failure.ErrorCode));
        Assert.Equal("REJECTED", check.Result);
        Assert.Equal(0, status.AudioMinutesUsedToday);
    }

    [Fact]
    public async Task FailedFormattingFallsBackToTheRawTranscript()
    {
        // The format model name is one that makes formatting fail, as the assertions below expect.
        using var service = standIn.StartService(formatModel: "kein-modell");
        using var client = new BackendClient(service.BaseUrl, service.DataDirectory);

        var result = await client.DictateAsync(Metadata(), [RunningService.ToneWav(1)], CancellationToken.None);

        Assert.Equal("Die Aufnahme enthält 1,0 Sekunden Sprache.", result.RawTranscript);
        // On fallback the formatted text is the raw transcript itself, marked with Low confidence
        // and the ModelFallback warning.
        Assert.Equal(result.RawTranscript, result.FormattedText);
        Assert.Equal(Confidence.Low, result.Confidence);
        Assert.Contains(WarningCode.ModelFallback, result.WarningCodes);
    }

    [Fact]
    public async Task UnreadableTranscriptionAnswerIsAnUpstreamFailure()
    {
        var port = RunningService.FreePort();
        using var listener = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        listener.Start();
        // The listener answers exactly one request: it drains the body, then replies with a JSON
        // content type but a body that is not JSON.
        var answered = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            await context.Request.InputStream.CopyToAsync(Stream.Null);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync("kein json"u8.ToArray());
            context.Response.Close();
        });
        using var service = RunningService.Start(new()
        {
            ["DICTATION_PROVIDER"] = "openai",
            ["OPENAI_BASE_URL"] = $"http://127.0.0.1:{port}",
            ["OPENAI_API_KEY"] = OpenAiStandIn.Key,
        });

        using var response = await service.Http.PostAsync("/api/v1/dictations", RunningService.DictationForm("unreadable", RunningService.ToneWav(1)));

        // This confirms that the service actually reached the listener, which ties the 502 to the
        // body it got back.
        Assert.True(answered.IsCompletedSuccessfully);
        Assert.Equal(HttpStatusCode.BadGateway, response.StatusCode);
        Assert.Equal(ErrorCodes.UpstreamUnavailable, ContractJson.TryDeserialize<ErrorResponse>(await response.Content.ReadAsStringAsync())?.ErrorCode);
    }

    /// <summary>
    /// The count of one segment matches the single WAV each test passes along with this metadata.
    /// </summary>
    static DictationMetadata Metadata() =>
        new(Guid.NewGuid().ToString("N"), Platform.Windows, "", ModeOverride.Auto, "de-AT", 1);
}
