namespace Diktiergeraet.Service.Accounts;

/// <summary>
/// The one place the email body is spelled out.
/// </summary>
internal static class MailText
{
    /// <summary>
    /// Subject and body both take the name from here.
    /// </summary>
    public const string ProductName = "Soter";
    public const string Subject = "Dein Code für Soter";

    /// <summary>No HTML, one fixed German body.</summary>
    public static string Body(string code) =>
        "Dein Code lautet: " + code + "\r\n" +
        "\r\n" +
        "Damit meldest du dich bei " + ProductName + " an. Er gilt 10 Minuten und kann einmal verwendet werden.\r\n" +
        "Wenn du das nicht warst, kannst du diese Nachricht ignorieren.\r\n";
}
