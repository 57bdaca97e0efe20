namespace Diktiergeraet.Service.Accounts;

/// <summary>
/// Placeholder <see cref="IMailer"/>, in use when no SMTP server is configured outside development:
/// always reports unavailable, and its <see cref="SendCodeAsync"/> is never supposed to be called.
/// See <see cref="Mailers.Create"/>.
/// </summary>
internal sealed class NoMailer : IMailer
{
    public bool IsAvailable => false;

    /// <summary>
    /// The expression body throws at call time, not as a faulted task, so callers must check
    /// IsAvailable first.
    /// </summary>
    public Task SendCodeAsync(string email, string code, CancellationToken cancellationToken) =>
        throw new InvalidOperationException("Es ist kein Mailversand eingerichtet.");
}
