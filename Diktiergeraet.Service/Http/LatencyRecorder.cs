/*
 * Keeps a rolling window of latency samples for each audio-length class and reports the median and
 * 95th percentile of each step time. Record picks the class from the audio length and appends
 * under the lock. Report copies each queue under the same lock and computes percentiles on the
 * copy, so sorting never blocks Record. The construction time is reported as the start of the
 * measurement window.
 */
using Diktiergeraet.Contracts;

namespace Diktiergeraet.Service.Http;

/// <summary>
/// Schrittzeiten abgeschlossener Diktate, getrennt nach Aufnahmelänge. Je Klasse
/// werden höchstens die letzten 500 Messungen im Speicher gehalten; nach einem
/// Neustart beginnt die Aufzeichnung von vorn.
/// </summary>
internal sealed class LatencyRecorder(TimeProvider time)
{
    public const int MaxSamplesPerClass = 500;
    public const double ShortBelowSeconds = 10;
    public const double MediumBelowSeconds = 35;

    readonly DateTimeOffset _since = time.GetUtcNow();
    readonly Lock _gate = new();
    readonly Dictionary<LengthClass, Queue<LatencySample>> _samples =
        Enum.GetValues<LengthClass>().ToDictionary(c => c, _ => new Queue<LatencySample>());

    /// <summary>
    /// Bounds are exclusive: 9.9 s is Short, exactly 10 s is Medium, and exactly 35 s is Long.
    /// </summary>
    public static LengthClass Classify(double audioSeconds) =>
        audioSeconds < ShortBelowSeconds ? LengthClass.Short
        : audioSeconds < MediumBelowSeconds ? LengthClass.Medium
        : LengthClass.Long;

    public void Record(double audioSeconds, LatencySample sample)
    {
        using var _ = _gate.EnterScope();
        var bucket = _samples[Classify(audioSeconds)];
        // When the queue is full, the oldest sample is dropped so the window stays at 500 entries.
        if (bucket.Count == MaxSamplesPerClass) bucket.Dequeue();
        bucket.Enqueue(sample);
    }

    public AdminLatency Report()
    {
        var classes = new List<LatencyClassReport>();
        foreach (var length in Enum.GetValues<LengthClass>())
        {
            LatencySample[] samples;
            using (_gate.EnterScope())
            {
                var bucket = _samples[length];
                var i = 0;
                samples = new LatencySample[bucket.Count];
                foreach (var sample in bucket) samples[i++] = sample;
            }

            classes.Add(new(
                length,
                samples.Length,
                Percentiles(samples.Select(s => s.QueueMs)),
                Percentiles(samples.Select(s => s.UploadMs)),
                Percentiles(samples.Select(s => s.TranscriptionMs)),
                Percentiles(samples.Where(s => s.TranscriptionFirstByteMs is not null)
                                   .Select(s => s.TranscriptionFirstByteMs!.Value)),
                Percentiles(samples.Select(s => s.FormatMs)),
                Percentiles(samples.Select(s => s.TotalMs))));
        }

        return new(_since, MaxSamplesPerClass, classes);
    }

    static LatencyPercentiles Percentiles(IEnumerable<long> values)
    {
        var sorted = values.Order().ToList();
        return new(Percentile(sorted, 0.50), Percentile(sorted, 0.95));
    }

    /// <summary>
    /// Nearest-rank percentile over an already sorted list; an empty list gives null. With 20
    /// values and 0.95, the rank is ceil(19) = 19, which returns sorted[18].
    /// </summary>
    internal static long? Percentile(List<long> sorted, double fraction)
    {
        if (sorted.Count == 0) return null;
        // Max keeps the rank at least 1 so a fraction of 0 still returns the smallest value rather
        // than index -1.
        var rank = Math.Max(1, (int)Math.Ceiling(fraction * sorted.Count));
        return sorted[rank - 1];
    }
}
