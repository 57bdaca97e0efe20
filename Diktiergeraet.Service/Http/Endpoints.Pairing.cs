using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Diktiergeraet.Contracts;
using Diktiergeraet.Service.Accounts;
using Diktiergeraet.Service.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Diktiergeraet.Service.Http;

/// <summary>
/// Das Koppeln eines Handys im persönlichen Betrieb: Code und QR-Inhalt am PC, Abschluss
/// vom Handy aus dem Heimnetz, Liste und Entzug der gekoppelten Geräte am PC.
/// </summary>
public static partial class Endpoints
{
    /// <summary>Obergrenze für den Rumpf einer Kopplungsanfrage.</summary>
    const int MaxPairingBodyBytes = 4 * 1024;

    /// <summary>https://Adresse:Port für jede IPv4-Adresse der aktiven Netzwerkschnittstellen außer Loopback.</summary>
    static List<string> LanUrls(int port) =>
    [
        .. NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Select(unicast => unicast.Address)
            .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
            .Select(address => $"https://{address}:{port}")
            .Distinct(),
    ];

    static void MapPairing(WebApplication app)
    {
        app.MapPost("/api/v1/pairing", (HttpContext context, AccessGate gate, PairingService pairing,
                                        ServerCertificate certificate, ServiceSettings settings) =>
        {
            if (gate.RequireLocal(context) is { } denied) return denied;
            var (code, expiresAt) = pairing.Start();
            // Ohne DICTATION_PUBLIC_URLS die IPv4-Adressen dieses PCs im Heimnetz, ohne Netzfreigabe
            // (oder ohne solche Adresse) die gebundene; der Client warnt, wenn sie nur auf diesem PC
            // erreichbar ist.
            IReadOnlyList<string> urls = settings.PublicUrls.Count > 0 ? settings.PublicUrls
                : settings.LanEnabled && LanUrls(settings.GetBindUri().Port) is { Count: > 0 } lan ? lan
                : [settings.BindUrl];
            var fingerprint = certificate.Sha256Hex;
            var uri = $"diktiergeraet://pair?code={code}&cert={fingerprint}"
                + string.Concat(urls.Select(url => "&url=" + Uri.EscapeDataString(url)));
            return Api.Json(new PairingStartResponse(code, expiresAt, fingerprint, urls, uri));
        });

        // Ohne Anmeldung erreichbar: Das Handy hat noch nichts außer dem Code. Falsche Codes zählen
        // wie andere Fehlschläge je Adresse.
        app.MapPost("/api/v1/pairing/complete", async (HttpContext context, AccessGate gate, PairingService pairing,
                                                       DeviceRegistry devices) =>
        {
            if (gate.IsBlocked(context)) return Api.TooManyRequests();
            var request = await Api.ReadJsonAsync<PairingCompleteRequest>(context.Request, MaxPairingBodyBytes,
                                                                          context.RequestAborted);
            if (request is not { PairingCode: { } code, DeviceName: { } name, DevicePublicKey: { } key }
                || string.IsNullOrWhiteSpace(name))
                return Api.Error(400, ErrorCodes.InvalidRequest, "Die Kopplungsanfrage ist unvollständig.");
            // Vor dem Code geprüft, damit ein unbrauchbarer Schlüssel den Code nicht verbraucht.
            if (!RequestAuthenticator.IsValidDevicePublicKey(key))
                return Api.Error(400, ErrorCodes.PairingFailed, "Der Schlüssel des Geräts ist nicht verwendbar.");
            if (!pairing.TryConsume(code)) return gate.Count(context, Api.Fail(ApiFailure.CodeInvalid));
            if (devices.Register(name.Trim(), key) is not (var record, var token))
                return Api.Error(409, ErrorCodes.PairingFailed,
                                 "Es sind schon zu viele Geräte gekoppelt. Bitte zuerst ein Gerät entfernen.");
            return Api.Json(new PairingCompleteResponse(record.DeviceId, token, record.ExpiresAt));
        });

        app.MapGet("/api/v1/devices", (HttpContext context, AccessGate gate, DeviceRegistry devices) =>
            gate.RequireLocal(context) ?? Api.Json(devices.List()));

        app.MapDelete("/api/v1/devices/{deviceId}", (string deviceId, HttpContext context, AccessGate gate,
                                                     DeviceRegistry devices) =>
            gate.RequireLocal(context)
            ?? (devices.Revoke(deviceId)
                ? Api.Json(devices.List())
                : Api.Error(404, ErrorCodes.NotFound, "Dieses Gerät ist nicht gekoppelt.")));
    }
}
