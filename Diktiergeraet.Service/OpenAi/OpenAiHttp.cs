/*
 * Sends one prepared request to OpenAI and returns the parsed JSON body. The API key goes in as a
 * bearer header, and the time limit is linked to the caller's token. Failures from the status
 * code, the time limit, the network or JSON parsing come out as a ProviderException with a failure
 * kind.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Diktiergeraet.Core.Pipeline;

namespace Diktiergeraet.Service.OpenAi;

/// <summary>
/// Ein Aufruf bei OpenAI: setzt den Schlüssel, wendet die Zeitgrenze an, liest die JSON-Antwort
/// und übersetzt jeden Fehlschlag in eine <see cref="ProviderException"/>.
/// </summary>
public static class OpenAiHttp
{
    /// <param name="onResponse">Wird gerufen, sobald die Antwort beginnt (Kopfzeilen empfangen).</param>
    public static async Task<JsonDocument> SendAsync(HttpClient http, HttpRequestMessage request, string apiKey,
        TimeSpan timeout, CancellationToken cancellationToken, Action? onResponse = null)
    {
        // The method owns the request and disposes it on every exit, so a caller cannot send it
        // again.
        using var _ = request;
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        // The linked source is cancelled either by the caller or after the timeout. The catch
        // below tells these apart by checking the caller's own token.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so onResponse fires before the
            // body downloads. Reading the body still counts against the same time limit.
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeoutSource.Token)
                .ConfigureAwait(false);
            onResponse?.Invoke();
            var status = (int)response.StatusCode;
            if (!response.IsSuccessStatusCode)
            {
                // For example, 401 and 403 map to Auth, 429 to RateLimited, 503 to Unavailable,
                // and 400 or 404 to InvalidOutput.
                var failure = status switch
                {
                    401 or 403 => ProviderFailure.Auth,
                    429 => ProviderFailure.RateLimited,
                    >= 500 => ProviderFailure.Unavailable,
                    _ => ProviderFailure.InvalidOutput,
                };
                throw new ProviderException(failure, $"OpenAI hat mit Status {status} geantwortet.") { StatusCode = status };
            }
            await using var body = await response.Content.ReadAsStreamAsync(timeoutSource.Token).ConfigureAwait(false);
            return await JsonDocument.ParseAsync(body, cancellationToken: timeoutSource.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Runs only when the caller's token is not cancelled. The caller's own cancellation
            // passes through as OperationCanceledException.
            throw new ProviderException(ProviderFailure.Timeout, "OpenAI hat nicht rechtzeitig geantwortet.", ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            throw new ProviderException(ProviderFailure.Unavailable, "OpenAI ist nicht erreichbar.", ex);
        }
        catch (JsonException ex)
        {
            // A parse error can only happen after a success status.
            throw new ProviderException(ProviderFailure.InvalidOutput, "OpenAI hat eine unlesbare Antwort geliefert.", ex) { StatusCode = 200 };
        }
    }
}
