namespace Diktiergeraet.Core.Client;

/// <summary>
/// Wording of the preview's pending-dictation rows, so every caller composes the same text.
/// </summary>
public static class PendingTexts
{
    /// <summary>The state text shown in the preview's pending list, e.g. "wartet auf die Verbindung".</summary>
    public static string State(PendingInfo info) => info switch
    {
        _ when info.Held => "steht in der Vorschau",
        {State: PendingState.Sending} => "wird verarbeitet",
        {State: PendingState.NeedsSignIn} => "wartet auf die Anmeldung",
        {State: PendingState.Paused} => "wartet auf „Jetzt versuchen“",
        {State: PendingState.Ready} => "fertig",
        _ => "wartet auf die Verbindung"
    };

    /// <summary>One preview row: local recording time, duration and state.</summary>
    public static string Line(PendingInfo info, TimeZoneInfo zone, DateTimeOffset now)
    {
        // Both the recording time and now are converted to the given zone, so "today" means today
        // in that zone and not in UTC.
        var recorded = TimeZoneInfo.ConvertTime(info.RecordedAt, zone);
        var local = recorded.Date == TimeZoneInfo.ConvertTime(now, zone).Date
            ? recorded.ToString("HH:mm")
            : recorded.ToString("dd.MM. HH:mm");
        // Rounded to whole seconds before splitting, e.g. 89.6 s becomes 90 s and is shown as
        // 1:30.
        var seconds = (int)Math.Round(info.Duration.TotalSeconds);
        // Minutes are not capped at 60, so a 65-minute recording reads 65:00; seconds are always
        // padded to two digits.
        return $"{local} · {seconds / 60}:{seconds % 60:00} min · {State(info)}";
    }
}
