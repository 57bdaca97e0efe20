using System.Globalization;

namespace Diktiergeraet.Service.Http;

/// <summary>
/// Schrittzeiten eines Diktats in Millisekunden: warten, senden, erkennen, umformen
/// und die Gesamtdauer.
/// </summary>
internal readonly record struct LatencySample(
    long QueueMs,
    long UploadMs,
    long TranscriptionMs,
    long? TranscriptionFirstByteMs,
    long FormatMs,
    long TotalMs)
{
    /// <summary>
    /// Wert für die Kopfzeile <c>Server-Timing</c>. Die Zeit bis zum ersten Antwortbyte
    /// der Erkennung erscheint nur, wenn sie gemessen wurde; negative Werte werden als 0
    /// gemeldet.
    /// </summary>
    public string ToServerTiming()
    {
        var entries = new List<string>
        {
            Entry("queue", QueueMs),
            Entry("upload", UploadMs),
            Entry("stt", TranscriptionMs),
        };
        // Entries keep the order queue, upload, stt, stt-ttfb, format, total.
        if (TranscriptionFirstByteMs is { } first) entries.Add(Entry("stt-ttfb", first));
        entries.Add(Entry("format", FormatMs));
        entries.Add(Entry("total", TotalMs));
        return string.Join(", ", entries);
    }

    /// <summary>
    /// Invariant culture keeps the number free of group separators; negative durations become 0, so
    /// -3 is sent as "dur=0".
    /// </summary>
    static string Entry(string name, long milliseconds) =>
        $"{name};dur={Math.Max(0, milliseconds).ToString(CultureInfo.InvariantCulture)}";
}
