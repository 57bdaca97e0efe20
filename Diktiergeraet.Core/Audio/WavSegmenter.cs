using System.Buffers.Binary;

namespace Diktiergeraet.Core.Audio;

/// <summary>
/// Splits oversized raw PCM into chunks at the quietest point near each boundary.
/// By default each chunk is about 5 minutes long.
/// </summary>
public static class WavSegmenter
{
    public const int DefaultTargetSeconds = 300;
    public const int DefaultSearchSeconds = 45;

    /// <param name="targetSeconds">Desired length of each chunk except the last.</param>
    /// <param name="searchSeconds">Half-width of the window scanned for a quiet cut point.</param>
    public static IReadOnlyList<ReadOnlyMemory<byte>> Split(ReadOnlyMemory<byte> pcm, int targetSeconds = DefaultTargetSeconds, int searchSeconds = DefaultSearchSeconds)
    {
        // At least 2 seconds is required so that the clamp below has a valid range of
        // 1..targetSeconds-1.
        ArgumentOutOfRangeException.ThrowIfLessThan(targetSeconds, 2);
        // Keeping search below target makes every cut land strictly after start, so the loop
        // always advances.
        searchSeconds = Math.Clamp(searchSeconds, 1, targetSeconds - 1);
        var target = targetSeconds * Wav.BytesPerSecond; // 16 kHz * 2 bytes
        var search = searchSeconds * Wav.BytesPerSecond;
        var result = new List<ReadOnlyMemory<byte>>();
        var start = 0;
        // The loop only splits when more than target plus search remains, so the last chunk ends
        // up between roughly target minus search and target plus search. With the defaults that is
        // 255–345 s.
        while (pcm.Length - start > target + search)
        {
            var cut = FindQuietestCut(pcm.Span, start + target - search, start + target + search);
            result.Add(pcm.Slice(start, cut - start));
            start = cut;
        }
        // Empty input still yields one empty chunk, so callers always receive at least one
        // segment.
        if (pcm.Length - start > 0 || result.Count == 0)
        {
            result.Add(pcm.Slice(start));
        }
        return result;
    }

    /// <summary>Scans 100 ms windows for the lowest RMS and returns the byte offset at its middle, aligned to a whole sample.</summary>
    private static int FindQuietestCut(ReadOnlySpan<byte> pcm, int from, int to)
    {
        // 3 200 bytes is 1 600 samples at 16 kHz, which is 100 ms.
        const int window = 3_200; // 100 ms of 16-bit samples
        // If no full window fits, the cut falls at from plus half a window.
        var best = from;
        var bestRms = double.MaxValue;
        for (var a = from; a + window <= to; a += window)
        {
            var rms = AudioLevel.Rms(pcm.Slice(a, window));
            if (rms < bestRms)
            {
                bestRms = rms;
                best = a;
            }
        }
        // The window start is even, so middle is already even. The alignment step keeps the cut on
        // a sample boundary.
        var middle = best + window / 2;
        return middle - middle % 2;
    }
}
