/*
 * Measures the loudness of little-endian 16-bit PCM buffers, scaling samples by 32768 so Peak and
 * Rms fall in 0..1, with IsSilent built on Peak.
 */
using System.Buffers.Binary;

namespace Diktiergeraet.Core.Audio;

/// <summary>Level measures over 16 kHz 16 bit mono PCM.</summary>
public static class AudioLevel
{
    public static double Peak(ReadOnlySpan<byte> pcm)
    {
        var peak = 0;
        for (var i = 0; i + 1 < pcm.Length; i += 2)
        {
            var sample = BinaryPrimitives.ReadInt16LittleEndian(pcm.Slice(i, 2));
            // -32768 maps to 32768, so a full-scale negative sample gives a peak of exactly 1.0.
            var abs = sample == short.MinValue ? short.MaxValue + 1 : Math.Abs((int)sample);
            peak = Math.Max(peak, abs);
        }
        return peak / 32768.0;
    }

    public static double Rms(ReadOnlySpan<byte> pcm)
    {
        var samples = pcm.Length / 2;
        // Buffers under two bytes return 0 rather than dividing by zero; an odd trailing byte is
        // ignored.
        if (samples == 0)
        {
            return 0;
        }
        double sumSquared = 0;
        for (var i = 0; i + 1 < pcm.Length; i += 2)
        {
            var sample = BinaryPrimitives.ReadInt16LittleEndian(pcm.Slice(i, 2)) / 32768.0;
            sumSquared += sample * sample;
        }
        return Math.Sqrt(sumSquared / samples);
    }

    /// <summary>
    /// The default 0.004 equals about 131 of 32768.
    /// </summary>
    public static bool IsSilent(ReadOnlySpan<byte> pcm, double peakThreshold = 0.004) => Peak(pcm) < peakThreshold;
}
