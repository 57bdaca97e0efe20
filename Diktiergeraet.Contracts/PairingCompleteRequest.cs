namespace Diktiergeraet.Contracts;

using System.Text.Json.Serialization;

/// <summary>Request to complete a device pairing with the pairing
/// code, the device name and the device's public key.</summary>
public sealed record PairingCompleteRequest(
    [property: JsonPropertyName("pairing_code")] string PairingCode,
    [property: JsonPropertyName("device_name")] string DeviceName,
    [property: JsonPropertyName("device_public_key")] string DevicePublicKey);
