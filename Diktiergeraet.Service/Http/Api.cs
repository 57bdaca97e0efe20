using Diktiergeraet.Contracts;
using Diktiergeraet.Service.Accounts;
using Diktiergeraet.Service.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;

namespace Diktiergeraet.Service.Http;

/// <summary>Kleine Helfer für die HTTP-Schicht.</summary>
internal static class Api
{
    /// <summary>
    /// The body is serialized here, so the JSON settings from ContractJson apply, not those of
    /// ASP.NET Core.
    /// </summary>
    public static IResult Json<T>(T value, int statusCode = 200) =>
        Results.Text(
            ContractJson.Serialize(value),
            "application/json",
            System.Text.Encoding.UTF8,
            statusCode);

    public static IResult Error(int statusCode, string errorCode, string message) =>
        Json(new ErrorResponse(errorCode, message), statusCode);

    public static IResult Unauthorized() => Error(401, "UNAUTHORIZED", "Der Zugriff ist nicht berechtigt.");

    public static IResult TooManyRequests() => Error(429, "RATE_LIMITED", "Zu viele Anfragen. Bitte kurz warten.");

    public static IResult NotFound() => Error(404, "NOT_FOUND", "Unbekannter Pfad.");

    /// <summary>
    /// Setzt einen Fehlschlag aus dem Konten-Dienst als Antwort um – einschließlich
    /// des <c>Retry-After</c>-Headers, wenn der Fehlschlag eine Wartezeit nennt.
    /// </summary>
    public static IResult Fail(ApiFailure failure)
    {
        IResult inner = Error(failure.Status, failure.Code, failure.Message);
        // The wait time is written with the invariant culture so the header is a plain integer
        // whatever the server locale.
        return failure.RetryAfterSeconds is { } seconds
            ? new WithHeaders(inner, (HeaderNames.RetryAfter,
                seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            : inner;
    }

    /// <summary>
    /// Without a remote address every such caller shares the one key "unbekannt", and so one
    /// failure count.
    /// </summary>
    public static string ClientAddress(HttpContext context) =>
        context.Connection.RemoteIpAddress?.ToString() ?? "unbekannt";

    /// <summary>
    /// Liest einen JSON-Rumpf und weist einen zu großen ab, bevor er ganz eingelesen ist.
    /// <c>null</c>, wenn der Rumpf zu groß oder leer ist.
    /// </summary>
    public static async Task<T?> ReadJsonAsync<T>(HttpRequest request, int maxBytes, CancellationToken cancellationToken)
        where T : class
    {
        // A declared length over the limit is turned away before any byte is read; a missing
        // length falls through to the counted read.
        if (request.ContentLength > maxBytes)
        {
            return null;
        }

        // An oversized body yields null here and becomes an empty array, so it ends up as null
        // just like an empty body.
        byte[] body = await ReadLimitedAsync(request.Body, maxBytes, cancellationToken).ConfigureAwait(false) ?? [];
        return body.Length == 0 ? null : ContractJson.TryDeserialize<T>(System.Text.Encoding.UTF8.GetString(body));
    }

    /// <summary>
    /// Liest den Rumpf, weist aber einen zu großen schon beim Mitzählen ab statt ihn
    /// ganz anzusammeln.
    /// </summary>
    public static async Task<byte[]?> ReadLimitedAsync(Stream stream, int maxBytes, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        // Reads in 80 KB chunks; the limit is checked per chunk, not per byte.
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Checked before writing, so the buffer never holds more than maxBytes; a body of
            // exactly maxBytes is accepted.
            if (buffer.Length + read > maxBytes)
            {
                return null;
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }
}

/// <summary>Ein Antwortkörper, dem vorab Kopfzeilen beigegeben werden.</summary>
internal sealed class WithHeaders(IResult inner, params (string Name, string Value)[] headers) : IResult
{
    /// <summary>
    /// Headers are set before the inner result runs, because once it starts writing the body they
    /// can no longer be added.
    /// </summary>
    public Task ExecuteAsync(HttpContext httpContext)
    {
        foreach ((string name, string value) in headers)
        {
            httpContext.Response.Headers[name] = value;
        }

        return inner.ExecuteAsync(httpContext);
    }
}
