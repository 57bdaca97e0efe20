using System.IO;
using Diktiergeraet.Core.Audio;
using Diktiergeraet.Core.Client;

namespace Diktiergeraet.Windows.Audio;

/// <summary>
/// Plays a WAV file as the microphone, for trying the program without speaking
/// (DIKTIERGERAET_TEST_AUDIO_FILE). The level follows the file in real time; stopping hands over
/// the file's whole recording.
/// </summary>
internal sealed class FileAudioRecorder : IAudioRecorder, IDisposable
{
    private const int TickMilliseconds = 50;
    private readonly string _path;
    private readonly Lock _gate = new();
    private Timer? _timer;
    private byte[] _pcm = [];
    private int _position;

    public FileAudioRecorder(string wavPath) => _path = wavPath;

    public event Action<double>? Level;
    /// <summary>A test file is far shorter than the recording limit.</summary>
    public event Action? LimitReached { add { } remove { } }

    public void Start()
    {
        Discard();
        byte[] data;
        try
        {
            data = File.ReadAllBytes(_path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new AudioCaptureException("Die Testaudiodatei ließ sich nicht lesen.", error);
        }
        if (!Wav.TryParse(data, out var info, out var problem))
        {
            throw new AudioCaptureException("Die Testaudiodatei ist unbrauchbar: " + problem);
        }
        if (info.SampleRate != Wav.RequiredSampleRate || info.Channels != Wav.RequiredChannels || info.BitsPerSample != Wav.RequiredBitsPerSample)
        {
            throw new AudioCaptureException("Die Testaudiodatei muss 16 kHz, 16 Bit und mono sein.");
        }
        lock (_gate)
        {
            _pcm = data.AsSpan(info.DataOffset, info.DataLength).ToArray();
            _position = 0;
            _timer = new Timer(_ => Tick(), null, TickMilliseconds, TickMilliseconds);
        }
    }

    /// <summary>One tick's worth of the file, from the start again once it has been played through.</summary>
    private void Tick()
    {
        double level;
        lock (_gate)
        {
            if (_timer is null || _pcm.Length == 0)
            {
                return;
            }
            var length = Math.Min(Wav.BytesPerSecond * TickMilliseconds / 1000, _pcm.Length - _position);
            level = AudioLevel.Rms(_pcm.AsSpan(_position, length));
            _position = (_position + length) % _pcm.Length;
        }
        Level?.Invoke(level);
    }

    public byte[] Stop()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
            var pcm = _pcm;
            _pcm = [];
            return pcm;
        }
    }

    public void Discard() => Stop();

    public void Dispose() => Discard();
}
