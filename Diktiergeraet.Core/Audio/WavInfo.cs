namespace Diktiergeraet.Core.Audio;

/// <summary>
/// What was learned from reading the beginning of a WAV file: the sound format and
/// where the audio itself starts.
/// </summary>
public sealed record WavInfo(int SampleRate, int Channels, int BitsPerSample, int DataOffset, int DataLength)
{
    /// <summary>
    /// Duration is bytes divided by bytes per second; 44100 Hz, 2 channels, 16 bits gives 176400
    /// bytes per second, so a DataLength of 352800 is 2.0 seconds. Bits below 8 make the divisor
    /// zero.
    /// </summary>
    public double DurationSeconds => (double)DataLength / (SampleRate * Channels * (BitsPerSample / 8));
}
