/*
 * JSON request and response shapes for the API key route.
 */
using Diktiergeraet.Contracts;

namespace Diktiergeraet.Service.Http;

// Die JSON-Formen der Schlüssel-Route.
public sealed record ApiKeyRequest(string ApiKey);

public sealed record KeyCheckResponse(string Result, string Message);
