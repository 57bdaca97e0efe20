namespace Diktiergeraet.Contracts;

/// <summary>Health check response.</summary>
public sealed record HealthResponse(string Status, string ServiceVersion);
