using System.Buffers.Binary;

namespace Diktiergeraet.Core.Audio;

/// <summary>
/// Reading and writing of the fixed recording format: 16 kHz, 16 bit, mono PCM.
/// The recording client and the backend must agree on exactly this layout, so it lives in one
/// place rather than being reimplemented on either side.
/// </summary>
/// <remarks>
/// WAV data may carry metadata chunks around <c>fmt</c> and <c>data</c>. The reader therefore
/// walks the chunk list instead of assuming a fixed 44-byte header.
/// </remarks>
public static class Wav
{
    public const int RequiredSampleRate = 16_000;
    public const int RequiredChannels = 1;
    public const int RequiredBitsPerSample = 16;
    public const int BytesPerSecond = 16_000 * 2;

    /// <summary>
    /// Validates the container and locates the PCM payload by walking the RIFF chunk list, so
    /// metadata chunks before or after <c>data</c> do not hide a valid recording.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> data, out WavInfo info, out string error)
    {
        // Every failing path still assigns info, so callers must check the return value before
        // reading it.
        info = null!;
        // 44 bytes is the smallest file that can hold the RIFF header plus a minimal fmt and data
        // chunk header.
        if (data.Length < 44 || !data[..4].SequenceEqual("RIFF"u8) || !data[8..12].SequenceEqual("WAVE"u8))
        {
            error = "Keine gültige RIFF/WAVE-Datei.";
            return false;
        }
        var offset = 12;
        var sampleRate = 0;
        var bitsPerSample = 0;
        var channels = 0;
        var audioFormat = 0;
        var haveFormat = false;
        // Each chunk starts with an 8-byte header of a four-character id and a little-endian size.
        while (offset + 8 <= data.Length)
        {
            var chunkId = data.Slice(offset, 4);
            var declaredSize = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset + 4, 4));
            var body = offset + 8;
            if (chunkId.SequenceEqual("fmt "u8))
            {
                // The fmt body must hold at least 16 bytes, because the bits-per-sample field sits
                // at offset 14 and is read below.
                if (declaredSize < Wav.RequiredBitsPerSample || body + Wav.RequiredBitsPerSample > data.Length)
                {
                    error = "Beschädigter fmt-Abschnitt.";
                    return false;
                }
                audioFormat = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(body, 2));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(body + 2, 2));
                sampleRate = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(body + 4, 4));
                bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(body + 14, 2));
                haveFormat = true;
            }
            else if (chunkId.SequenceEqual("data"u8))
            {
                // Format fields are checked when data is reached, so a data chunk appearing before
                // any fmt chunk cannot be judged.
                if (!haveFormat)
                {
                    error = "data-Abschnitt vor fmt-Abschnitt.";
                    return false;
                }
                // Format tag 1 is uncompressed PCM. Anything else is refused here rather than
                // misread as samples.
                if (audioFormat != 1 || channels != Wav.RequiredChannels || sampleRate != Wav.RequiredSampleRate || bitsPerSample != Wav.RequiredBitsPerSample)
                {
                    error = "Erwartet wird PCM 16 bit, mono, 16 kHz.";
                    return false;
                }
                // A zero or over-long declared size means "the rest of the file".
                var available = data.Length - body;
                // Example: a declared size of 100 000 with 80 000 bytes left after the header
                // yields 80 000.
                var payloadLength = declaredSize == 0 || declaredSize > (uint)available ? available : (int)declaredSize;
                payloadLength -= payloadLength % 2; // never end on half a sample
                info = new WavInfo(sampleRate, channels, bitsPerSample, body, payloadLength);
                error = "";
                return true;
            }
            // An odd-sized chunk is followed by one pad byte, so a size of 5 advances 14 bytes in
            // total.
            var next = body + declaredSize + (declaredSize & 1); // chunks are word-aligned
            // A declared size near 4 GiB would push next past int range. The check ends the walk
            // instead of looping or overflowing.
            if (next <= offset || next > int.MaxValue) // stop on an offset that does not advance or does not fit
            {
                break;
            }
            offset = (int)next;
        }
        error = "Kein data-Abschnitt gefunden.";
        return false;
    }

    /// <summary>Wraps raw PCM samples in a WAV container with the fixed format.</summary>
    public static byte[] FromPcm(ReadOnlySpan<byte> pcm)
    {
        // The fixed header is always 44 bytes, and pcm.Length plus 44 must fit in an int.
        var wav = new byte[44 + pcm.Length];
        "RIFF"u8.CopyTo(wav);
        // The RIFF size counts everything after this field: the remaining 36 header bytes plus the
        // payload.
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(4), 36 + pcm.Length);
        "WAVE"u8.CopyTo(wav.AsSpan(8));
        "fmt "u8.CopyTo(wav.AsSpan(12));
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(20), 1); // PCM
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(22), Wav.RequiredChannels);
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(24), Wav.RequiredSampleRate);
        // Byte rate is 16 000 samples per second times 2 bytes per sample, which is 32 000.
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(28), Wav.BytesPerSecond);
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(32), 2); // block align
        BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(34), Wav.RequiredBitsPerSample);
        "data"u8.CopyTo(wav.AsSpan(36));
        BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(40), pcm.Length);
        pcm.CopyTo(wav.AsSpan(44));
        return wav;
    }
}
