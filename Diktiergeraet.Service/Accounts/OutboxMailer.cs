using System.Globalization;
using System.Text;

namespace Diktiergeraet.Service.Accounts;

/// <summary>
/// Development mailer that writes the code into the outbox folder as plain text instead of talking SMTP,
/// so the registration flow works against a development server without a mail relay.
/// Selected by <see cref="Mailers.Create"/> only in Development mode when SMTP is not configured.
/// Files are named <c>yyyyMMdd-HHmmss-fff-xxxxxxxx.txt</c> (UTC) so they sort by time in a plain directory
/// listing.
/// </summary>
internal sealed class OutboxMailer : IMailer
{
    /// <summary>Relative to <see cref="ServiceSettings.DataDirectory"/>.</summary>
    public const string FolderName = "outbox";

    private readonly ServiceSettings _settings;
    private readonly TimeProvider _time;

    public OutboxMailer(ServiceSettings settings, TimeProvider time)
    {
        _settings = settings;
        _time = time;
    }

    public bool IsAvailable => true;

    public async Task SendCodeAsync(string email, string code, CancellationToken cancellationToken)
    {
        var directory = Path.Combine(_settings.DataDirectory, FolderName);
        // Does nothing when the folder already exists.
        Directory.CreateDirectory(directory);
        // Invariant culture keeps the digits and separators fixed, so names sort by time
        // everywhere.
        var stamp = _time.GetUtcNow().ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
        // Eight hex characters from a new GUID keep two mails in the same millisecond from
        // overwriting each other.
        var path = Path.Combine(directory, $"{stamp}-{Guid.NewGuid().ToString("N")[..8]}.txt");
        // Recipient and subject go into the file head, because no mail headers exist here.
        var content = $"An: {email}\r\nBetreff: {MailText.Subject}\r\n\r\n{MailText.Body(code)}";
        await File.WriteAllTextAsync(path, content, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
    }
}
