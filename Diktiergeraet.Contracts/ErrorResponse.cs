namespace Diktiergeraet.Contracts;

/// <summary>Error envelope with an error code and a message.</summary>
public sealed record ErrorResponse(string ErrorCode, string Message);
