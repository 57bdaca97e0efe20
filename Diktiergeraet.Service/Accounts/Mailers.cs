namespace Diktiergeraet.Service.Accounts;

/// <summary>How the service sends mail, decided once at startup from its configuration.</summary>
internal static class Mailers
{
    /// <summary>SMTP when configured; otherwise the outbox writer in Development so codes stay readable
    /// without a relay, otherwise the placeholder that reports the missing configuration.</summary>
    public static IMailer Create(ServiceSettings settings, TimeProvider time) =>
        SmtpMailer.IsConfigured(settings) ? new SmtpMailer(settings)
        : settings.IsDevelopment ? new OutboxMailer(settings, time)
        : new NoMailer();
}
