using System.IO;
using Diktiergeraet.Core.Audio;
using Diktiergeraet.Core.Client;
using NAudio;
using NAudio.Wave;

namespace Diktiergeraet.Windows.Audio;

/// <summary>
/// Records from the chosen microphone as 16 kHz, 16-bit mono PCM. The device is only open while a
/// take runs; the level goes out on the audio thread with every buffer.
/// </summary>
internal sealed class MicrophoneRecorder : IAudioRecorder, IDisposable
{
    /// <summary>
    /// Fifty minutes stay within the service's twelve segments of about five minutes, however the
    /// quiet points fall.
    /// </summary>
    private static readonly long MaxBytes = (long)TimeSpan.FromMinutes(50).TotalSeconds * Wav.BytesPerSecond;

    private readonly Func<string> _deviceName;
    private readonly Lock _gate = new();
    private WaveIn? _waveIn;
    private MemoryStream _buffer = new();
    private bool _limitReached;

    /// <param name="deviceName">The device's name as <see cref="DeviceNames"/> lists it; empty means the Windows default.</param>
    public MicrophoneRecorder(Func<string> deviceName) => _deviceName = deviceName;

    public event Action<double>? Level;
    public event Action? LimitReached;

    /// <summary>The microphone stopped delivering while a take was running, such as when it was unplugged.</summary>
    public event Action? Lost;

    /// <summary>The names of the connected recording devices, in Windows' order.</summary>
    public static IReadOnlyList<string> DeviceNames()
    {
        var names = new List<string>();
        for (var device = 0; device < WaveIn.DeviceCount; device++)
        {
            names.Add(WaveIn.GetCapabilities(device).ProductName);
        }
        return names;
    }

    public void Start()
    {
        Discard();
        var name = _deviceName();
        var names = DeviceNames();
        if (names.Count == 0)
        {
            throw new AudioCaptureException("Es ist kein Mikrofon angeschlossen.");
        }
        // -1 is the device Windows uses by default.
        var device = name.Length == 0 ? -1 : IndexOf(names, name);
        if (device < -1)
        {
            throw new AudioCaptureException($"Das gewählte Mikrofon „{name}“ ist nicht angeschlossen.");
        }
        var waveIn = new WaveIn
        {
            DeviceNumber = device,
            WaveFormat = new WaveFormat(Wav.RequiredSampleRate, Wav.RequiredBitsPerSample, Wav.RequiredChannels),
            BufferMilliseconds = 50,
        };
        waveIn.DataAvailable += OnData;
        waveIn.RecordingStopped += OnStopped;
        lock (_gate)
        {
            _buffer = new MemoryStream();
            _limitReached = false;
            _waveIn = waveIn;
        }
        try
        {
            waveIn.StartRecording();
        }
        catch (MmException error)
        {
            // Denied in the privacy settings, taken by another program or gone meanwhile.
            lock (_gate) _waveIn = null;
            waveIn.Dispose();
            throw new AudioCaptureException($"Das Mikrofon ließ sich nicht öffnen ({error.Result}).", error);
        }
    }

    public byte[] Stop()
    {
        var buffer = Close();
        var pcm = buffer.ToArray();
        Wipe(buffer);
        return pcm;
    }

    public void Discard() => Wipe(Close());

    private static int IndexOf(IReadOnlyList<string> names, string name)
    {
        for (var device = 0; device < names.Count; device++)
        {
            if (names[device] == name)
            {
                return device;
            }
        }
        return -2;
    }

    /// <summary>Detaches the device first, so a late buffer or stop event belongs to no take.</summary>
    private MemoryStream Close()
    {
        WaveIn? waveIn;
        MemoryStream buffer;
        lock (_gate)
        {
            waveIn = _waveIn;
            _waveIn = null;
            buffer = _buffer;
            _buffer = new MemoryStream();
        }
        if (waveIn is not null)
        {
            waveIn.DataAvailable -= OnData;
            waveIn.RecordingStopped -= OnStopped;
            try
            {
                waveIn.StopRecording();
            }
            catch (MmException)
            {
                // An unplugged device cannot be stopped any more; releasing it is all that is left.
            }
            waveIn.Dispose();
        }
        return buffer;
    }

    /// <summary>Spoken audio does not stay behind in freed memory.</summary>
    private static void Wipe(MemoryStream buffer)
    {
        Array.Clear(buffer.GetBuffer());
        buffer.Dispose();
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        bool limit;
        lock (_gate)
        {
            if (!ReferenceEquals(sender, _waveIn))
            {
                return;
            }
            var room = (int)Math.Max(0, Math.Min(e.BytesRecorded, MaxBytes - _buffer.Length));
            _buffer.Write(e.Buffer, 0, room);
            limit = room < e.BytesRecorded && !_limitReached;
            _limitReached |= limit;
        }
        Level?.Invoke(AudioLevel.Rms(e.Buffer.AsSpan(0, e.BytesRecorded)));
        if (limit)
        {
            LimitReached?.Invoke();
        }
    }

    private void OnStopped(object? sender, StoppedEventArgs e)
    {
        bool lost;
        lock (_gate)
        {
            lost = ReferenceEquals(sender, _waveIn) && e.Exception is not null;
        }
        if (lost)
        {
            Lost?.Invoke();
        }
    }

    public void Dispose() => Discard();
}
