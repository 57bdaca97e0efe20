using Diktiergeraet.Contracts;

namespace Diktiergeraet.Service.Accounts;

/// <summary>How enum values are written to and read from the database: upper-case names, case-insensitive
/// parsing.</summary>
internal static class DbText
{
    /// <summary>
    /// Enum names are stored upper-cased; reading parses case-insensitively, so stored values
    /// round-trip.
    /// </summary>
    public static string Of(UsageKind usage) => usage.ToString().ToUpperInvariant();

    public static string Of(Platform platform) => platform.ToString().ToUpperInvariant();

    /// <summary>An unknown or missing value reads as <see cref="UsageKind.Unknown"/>.</summary>
    public static UsageKind Usage(string value) => UsageOrNull(value) ?? UsageKind.Unknown;

    /// <summary>
    /// TryParse also accepts numeric strings such as "7", so IsDefined rejects numbers that name no
    /// member.
    /// </summary>
    public static UsageKind? UsageOrNull(string value) =>
        Enum.TryParse<UsageKind>(value, true, out var usage) && Enum.IsDefined(usage) ? usage : null;

    /// <summary>An unknown value reads as the default platform.</summary>
    public static Platform Platform(string value) =>
        Enum.TryParse<Platform>(value, true, out var platform) ? platform : default;
}
