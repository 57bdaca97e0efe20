using System.Net;
using System.Net.Mail;
using System.Text;

namespace Diktiergeraet.Service.Accounts;

/// <summary>
/// Real code mail over SMTP. Without STARTTLS only a relay on this machine (localhost or a loopback
/// address, any port) is accepted; any other host needs STARTTLS switched on.
/// </summary>
internal sealed class SmtpMailer : IMailer
{
    private readonly ServiceSettings _settings;

    public SmtpMailer(ServiceSettings settings) => _settings = settings;

    public bool IsAvailable => IsConfigured(_settings);

    /// <summary>A host, a valid sender address, and either STARTTLS or a loopback relay.</summary>
    public static bool IsConfigured(ServiceSettings settings) =>
        settings.SmtpHost.Length > 0 && MailAddress.TryCreate(settings.SmtpFrom, out _) &&
        (settings.SmtpStartTls || IsLocalHost(settings.SmtpHost));

    /// <summary>"localhost" or a loopback address.</summary>
    private static bool IsLocalHost(string host) =>
        host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || (IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address));

    public Task SendCodeAsync(string email, string code, CancellationToken cancellationToken) =>
        Task.Run(async () =>
        {
            using var client = new SmtpClient(_settings.SmtpHost, _settings.SmtpPort)
            {
                EnableSsl = _settings.SmtpStartTls,
                DeliveryMethod = SmtpDeliveryMethod.Network,
                Timeout = 20_000,
            };
            // Credentials only when a user is set; otherwise the relay is used without login.
            if (_settings.SmtpUser.Length > 0)
                client.Credentials = new NetworkCredential(_settings.SmtpUser, _settings.SmtpPassword);

            using var message = new MailMessage(_settings.SmtpFrom, email)
            {
                Subject = MailText.Subject,
                SubjectEncoding = Encoding.UTF8,
                Body = MailText.Body(code),
                BodyEncoding = Encoding.UTF8,
                IsBodyHtml = false,
            };
            await client.SendMailAsync(message, cancellationToken).ConfigureAwait(false);
        }, cancellationToken);
}
