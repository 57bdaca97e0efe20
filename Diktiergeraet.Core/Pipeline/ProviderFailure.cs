namespace Diktiergeraet.Core.Pipeline;

/// <summary>
/// What a provider call produced instead of a usable value.
/// </summary>
public enum ProviderFailure
{
    /// <summary>No answer arrived: provider outage, network problem or backend problem.</summary>
    Unavailable,

    /// <summary>The provider credentials were rejected or are missing.</summary>
    Auth,

    /// <summary>The provider did not answer in time.</summary>
    Timeout,

    /// <summary>An answer arrived but could not be used.</summary>
    InvalidOutput,

    /// <summary>The provider answered with a rate-limit refusal.</summary>
    RateLimited,
}
