/*
 * Drives the dictation route of one shared service that runs the mock provider with an added delay
 * and a half-minute daily audio budget. IClassFixture hands every test in the class the same
 * MockService, so audio minutes used by one test count toward what the others see. The tests post
 * multipart WAV forms over the pinned HttpClient or go through BackendClient. They check the
 * formatted result, the phase route, the codes of refused requests and the key routes.
 */
using System.Net;
using Diktiergeraet.Contracts;
using Diktiergeraet.Core.Client;

namespace Diktiergeraet.Tests.Service;

/// <summary>One service in personal mode with the mock provider, slowed down so the phase is visible.</summary>
public sealed class MockService : IDisposable
{
    /// <summary>
    /// The 400 ms delay keeps each mock dictation in flight long enough for the 50 ms polling loop
    /// below to see a phase; 0.5 minutes is a budget of 30 seconds of audio.
    /// </summary>
    public RunningService Service { get; } = RunningService.Start(new()
    {
        ["DICTATION_MOCK_DELAY_MS"] = "400",
        ["DICTATION_MAX_DAILY_AUDIO_MINUTES"] = "0.5",
    });

    public void Dispose() => Service.Dispose();
}

public sealed class DictationRouteTests(MockService fixture) : IClassFixture<MockService>
{
    readonly RunningService _service = fixture.Service;

    [Fact]
    public async Task PostedWavComesBackFormatted_WhileThePhaseRouteReportsTheStep()
    {
        var sessionId = Guid.NewGuid().ToString("N");
        // The post is started but not awaited, so the loop can poll the phase route for the same
        // session id while the service is still working on it.
        var post = _service.Http.PostAsync("/api/v1/dictations", RunningService.DictationForm(sessionId, RunningService.ToneWav(1)));
        var phases = new List<string>();
        while (!post.IsCompleted)
        {
            var phase = await _service.Http.GetStringAsync(DictationPhases.Path(sessionId));
            phases.Add(ContractJson.TryDeserialize<DictationPhaseResponse>(phase)!.Phase);
            await Task.Delay(50);
        }

        using var response = await post;
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var result = ContractJson.TryDeserialize<DictationResult>(await response.Content.ReadAsStringAsync())!;
        Assert.Equal("das ist ein Testdiktat vom Mock-Anbieter ohne echte Spracherkennung", result.RawTranscript);
        Assert.Equal("Das ist ein Testdiktat vom Mock-Anbieter ohne echte Spracherkennung.", result.FormattedText);
        Assert.Contains("total;dur=", response.Headers.GetValues("Server-Timing").Single());
        // Only membership is checked, because how many samples land in the transcribing phase
        // depends on timing.
        Assert.Contains(DictationPhases.Transcribing, phases);
        // Once the response is back, the phase route no longer knows the session and reports
        // Unknown.
        var after = await _service.Http.GetStringAsync(DictationPhases.Path(sessionId));
        Assert.Equal(DictationPhases.Unknown, ContractJson.TryDeserialize<DictationPhaseResponse>(after)!.Phase);
    }

    [Theory]
    [InlineData("broken", 400, ErrorCodes.InvalidAudio)]
    [InlineData("no token", 401, ErrorCodes.Unauthorized)]
    [InlineData("wrong token", 401, ErrorCodes.Unauthorized)]
    [InlineData("over budget", 429, ErrorCodes.BudgetExceeded)]
    public async Task RefusedDictationsAnswerWithTheirCode(string kind, int status, string code)
    {
        // The broken body begins with the RIFF and WAVE markers but is plain text after them; the
        // expected answer is 400 with InvalidAudio.
        byte[] wav = kind switch
        {
            "broken" => "RIFF????WAVEnot a wav file at all, just text"u8.ToArray(),
            "over budget" => RunningService.ToneWav(31, silent: true),
            _ => RunningService.ToneWav(1),
        };
        // The no-token client sends no Authorization header at all, while the wrong-token client
        // sends a bearer that differs from the service's token.
        using var client = kind switch
        {
            "no token" => _service.CreateClient(null),
            "wrong token" => _service.CreateClient(new string('x', 43)),
            _ => _service.CreateClient(_service.Token),
        };

        using var response = await client.PostAsync("/api/v1/dictations", RunningService.DictationForm("refused-" + kind, wav));

        Assert.Equal(status, (int)response.StatusCode);
        Assert.Equal(code, ContractJson.TryDeserialize<ErrorResponse>(await response.Content.ReadAsStringAsync())?.ErrorCode);
    }

    [Fact]
    public async Task BackendClientDictatesAndReadsTheStatus()
    {
        using var client = new BackendClient(_service.BaseUrl, _service.DataDirectory);
        var metadata = new DictationMetadata(Guid.NewGuid().ToString("N"), Platform.Windows, "", ModeOverride.Auto, "de-AT", 1);

        var result = await client.DictateAsync(metadata, [RunningService.ToneWav(1)], CancellationToken.None);
        var status = await client.GetStatusAsync(CancellationToken.None);

        Assert.StartsWith("Das ist ein Testdiktat", result.FormattedText);
        Assert.Equal("mock", status.ProviderMode);
        // This holds because the one-second dictation above is counted against the shared
        // service's daily minutes.
        Assert.True(status.AudioMinutesUsedToday > 0);
    }

    [Fact]
    public async Task KeyRoutesRefuseWhatTheyCannotStore_AndTheCheckNamesTheMockProvider()
    {
        using var client = new BackendClient(_service.BaseUrl, _service.DataDirectory);

        // A key as short as this one is refused before storage, with InvalidRequest.
        var notAKey = await Assert.ThrowsAsync<BackendException>(() => client.StoreOpenAiKeyAsync("kurz", CancellationToken.None));
        var check = await client.CheckOpenAiKeyAsync(CancellationToken.None);

        Assert.Equal(ErrorCodes.InvalidRequest, notAKey.ErrorCode);
        // With the mock provider configured, the key check reports MOCK rather than a verdict on
        // the key.
        Assert.Equal("MOCK", check.Result);
        if (!OperatingSystem.IsWindows())
        {
            // Without DPAPI the vault has nowhere safe to keep the key.
            var unsafeStore = await Assert.ThrowsAsync<BackendException>(
                () => client.StoreOpenAiKeyAsync("sk-0123456789abcdefghijklmn", CancellationToken.None));
            // 409 is the status the service answers with when it cannot store the key on this
            // platform.
            Assert.Equal(409, unsafeStore.StatusCode);
        }
    }
}
