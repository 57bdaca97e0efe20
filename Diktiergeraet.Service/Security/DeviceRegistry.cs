/*
 * Keeps the paired devices in an in-memory list that is read from devices.json in the data
 * directory at construction, and rewrites the whole file after every change. Each public method
 * takes the same lock, so list changes and file writes never interleave. Register prunes dead
 * rows, then issues a random id and token and stores only the Tokens.Sha256Hex value of the token,
 * returning the token itself once. Revoke and Touch swap in modified copies made with `with`,
 * since records are immutable.
 */
using System.Text.Json;
using Diktiergeraet.Contracts;

namespace Diktiergeraet.Service.Security;

/// <summary>
/// The persisted row; with the snake_case policy, DeviceId is written as device_id and LastSeenAt
/// as last_seen_at.
/// </summary>
public sealed record DeviceRecord(
    string DeviceId,
    string DeviceName,
    string PublicKey,
    string TokenHash,
    DateTimeOffset PairedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? LastSeenAt,
    bool Revoked)
{
    /// <summary>
    /// Leaves out PublicKey and TokenHash, so List hands out neither.
    /// </summary>
    public DeviceInfo ToInfo() => new(DeviceId, DeviceName, PairedAt, ExpiresAt, LastSeenAt, Revoked);
}

/// <summary>
/// Paired devices and their tokens. Mutable state, not configuration: pairing
/// a new device writes here.
/// </summary>
public sealed class DeviceRegistry
{
    /// <summary>
    /// Upper bound on stored devices; registration is refused once it is reached.
    /// </summary>
    public const int MaxDevices = 20;
    /// <summary>
    /// ExpiresAt is fixed at Register as pairing time plus this span; Touch changes only
    /// LastSeenAt.
    /// </summary>
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(90);

    /// <summary>
    /// Load and Save share these options, so property names round-trip between them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        WriteIndented = true,
    };

    private readonly Lock _gate = new();
    private readonly string _path;
    private readonly TimeProvider _time;
    /// <summary>
    /// The authoritative copy; Save serializes this list whole, never patches the file.
    /// </summary>
    private readonly List<DeviceRecord> _devices;

    public DeviceRegistry(ServiceSettings settings, TimeProvider time)
    {
        _path = Path.Combine(settings.DataDirectory, "devices.json");
        _time = time;
        // A missing or unparseable file yields an empty registry.
        _devices = Load();
    }

    /// Null when the registry is full. Expired and revoked rows free their slots first, since they
    /// can no longer authenticate: a forgotten phone must not block a new device.
    public (DeviceRecord Record, string Token)? Register(string deviceName, string publicKeyBase64)
    {
        lock (_gate)
        {
            var now = _time.GetUtcNow();
            // Pruning comes before the count check: 20 rows with 3 revoked shrink to 17 and
            // registration proceeds. If the registry is still full, the pruned list is not saved.
            _devices.RemoveAll(d => d.Revoked || d.ExpiresAt <= now);
            if (_devices.Count >= MaxDevices)
            {
                return null;
            }
            var token = Tokens.NewToken();
            // The id is "d_" followed by 16 lowercase hex digits from 8 random bytes.
            var record = new DeviceRecord(
                "d_" + Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)),
                deviceName,
                publicKeyBase64,
                Tokens.Sha256Hex(token),
                now,
                now + TokenLifetime,
                null,
                false);
            _devices.Add(record);
            Save();
            return (record, token);
        }
    }

    public DeviceRecord? Find(string deviceId)
    {
        lock (_gate)
        {
            // Revoked and expired rows are returned too; this method does not filter them.
            return _devices.FirstOrDefault(d => d.DeviceId == deviceId);
        }
    }

    public IReadOnlyList<DeviceInfo> List()
    {
        lock (_gate)
        {
            // A copied snapshot, so callers can enumerate it without holding the lock.
            return [.. _devices.Select(d => d.ToInfo())];
        }
    }

    public bool Revoke(string deviceId)
    {
        lock (_gate)
        {
            var index = _devices.FindIndex(d => d.DeviceId == deviceId);
            if (index < 0)
            {
                return false;
            }
            // The row stays in the list and in List() until a later Register prunes it.
            _devices[index] = _devices[index] with { Revoked = true };
            Save();
            return true;
        }
    }

    /// <summary>Throttled: at most one write per device per minute.</summary>
    public void Touch(string deviceId)
    {
        lock (_gate)
        {
            var index = _devices.FindIndex(d => d.DeviceId == deviceId);
            var now = _time.GetUtcNow();
            // Unknown ids are ignored. The gap must exceed one minute: seen at 10:00:00, a touch
            // at 10:01:00 writes nothing, one at 10:01:01 writes.
            if (index >= 0 && (_devices[index].LastSeenAt is not { } last || now - last > TimeSpan.FromMinutes(1)))
            {
                _devices[index] = _devices[index] with { LastSeenAt = now };
                Save();
            }
        }
    }

    private List<DeviceRecord> Load()
    {
        if (!File.Exists(_path))
        {
            return [];
        }
        try
        {
            // A file holding just null also gives an empty list.
            return JsonSerializer.Deserialize<List<DeviceRecord>>(File.ReadAllText(_path), Json) ?? [];
        }
        catch (JsonException)
        {
            // Only parse errors are absorbed; I/O errors propagate. The next Save overwrites the
            // bad file.
            return [];
        }
    }

    private void Save()
    {
        SecureFile.WriteAllBytes(_path, JsonSerializer.SerializeToUtf8Bytes(_devices, Json));
    }
}
