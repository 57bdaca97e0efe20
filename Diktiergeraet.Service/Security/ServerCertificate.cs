/*
 * Supplies the backend's TLS certificate. On first access it is loaded from a protected PKCS#12
 * file in the data directory, or newly created when that file is missing, unreadable, lacks a
 * private key or expires within a day. Creation writes the protected PKCS#12 file and a separate
 * DER file with the public certificate, both through SecureFile. The result is cached under a lock
 * for the life of the object, and the fingerprint is computed from that cached instance.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Diktiergeraet.Service.Security;

/// <summary>Das TLS-Zertifikat des Backends, selbst signiert und geschützt im Datenverzeichnis abgelegt.</summary>
public sealed class ServerCertificate
{
    public const string PublicFileName = "server-cert.cer";
    private const string PrivateFileName = "server-cert.bin";
    private readonly ServiceSettings _settings;
    private readonly ISecretProtector _protector;
    private readonly TimeProvider _time;
    private readonly Lock _gate = new();
    private X509Certificate2? _certificate;

    public ServerCertificate(ServiceSettings settings, ISecretProtector protector, TimeProvider time)
    {
        _settings = settings;
        _protector = protector;
        _time = time;
    }

    /// <summary>Das Zertifikat; neu erzeugt, wenn es fehlt, unlesbar ist oder innerhalb eines Tages abläuft.</summary>
    public X509Certificate2 Certificate
    {
        get
        {
            // Loaded at most once; the expiry check runs only at this first load, not on later
            // reads.
            lock (_gate) return _certificate ??= LoadOrCreate();
        }
    }

    /// <summary>Der SHA-256-Fingerabdruck des Zertifikats.</summary>
    public string Sha256Hex => Convert.ToHexStringLower(SHA256.HashData(Certificate.RawData));

    private X509Certificate2 LoadOrCreate()
    {
        var privatePath = Path.Combine(_settings.DataDirectory, PrivateFileName);
        var publicPath = Path.Combine(_settings.DataDirectory, PublicFileName);
        var now = _time.GetUtcNow();

        if (File.Exists(privatePath))
        {
            try
            {
                var existing = X509CertificateLoader.LoadPkcs12(
                    _protector.Unprotect(File.ReadAllBytes(privatePath)), password: null,
                    X509KeyStorageFlags.DefaultKeySet);
                // Requires a private key and more than one day of remaining validity; otherwise
                // the loaded certificate is disposed and replaced below.
                if (existing.HasPrivateKey && existing.NotAfter.ToUniversalTime() > now.UtcDateTime.AddDays(1))
                {
                    // Den öffentlichen Teil nachtragen, falls er fehlt.
                    if (!File.Exists(publicPath)) SecureFile.WriteAllBytes(publicPath, existing.RawData);
                    return existing;
                }
                existing.Dispose();
            }
            catch (CryptographicException)
            {
                // Unlesbar geworden. Unten ersetzt.
            }
        }

        // Uses a P-256 key. The certificate is valid for ten years and backdated one day, so a
        // clock slightly behind still accepts it.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Diktiergeraet lokales Backend", key, HashAlgorithmName.SHA256);
        // Marks the certificate as a non-CA end entity whose key usage, digital signature, is
        // critical; the extended usage below is server authentication.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, critical: true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, critical: false)); // ServerAuth
        // Valid only for the host name "localhost" and the IPv4 loopback address.
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build(critical: false));

        using var created = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
        // Exported without a password; the only protection on disk is the protector applied before
        // writing.
        var pfx = created.Export(X509ContentType.Pfx);
        try
        {
            SecureFile.WriteAllBytes(privatePath, _protector.Protect(pfx));
            SecureFile.WriteAllBytes(publicPath, created.RawData);
            // Reloaded from the PFX bytes because the created instance is disposed by its using
            // statement. The bytes are zeroed afterwards even if writing fails.
            return X509CertificateLoader.LoadPkcs12(pfx, password: null, X509KeyStorageFlags.DefaultKeySet);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pfx);
        }
    }
}
