namespace Diktiergeraet.Core.Client;

using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Diktiergeraet.Contracts;

/// <summary>The backend session as stored on the client.</summary>
public sealed record StoredSession(string Token, DateTimeOffset ExpiresAt, string DeviceId);

/// <summary>Where a session token is kept between app starts. Never plain text on disk.</summary>
public interface ISessionStore
{
	StoredSession? Load();
	void Save(StoredSession session);
	void Clear();
}

/// <summary>In-memory store for tests.</summary>
public sealed class MemorySessionStore : ISessionStore
{
	private StoredSession? _session;

	public StoredSession? Load() => _session;
	public void Save(StoredSession session) => _session = session;
	public void Clear() => _session = null;
}

/// <summary>
/// Persists the session encrypted by the injected protect and unprotect functions,
/// so this class stays portable.
/// </summary>
public sealed class ProtectedFileSessionStore : ISessionStore
{
	public const string FileName = "account-session.bin";

	private string path;
	private Func<byte[], byte[]> protect;
	private Func<byte[], byte[]> unprotect;

	public ProtectedFileSessionStore(string path, Func<byte[], byte[]> protect, Func<byte[], byte[]> unprotect)
	{
		this.path = path;
		this.protect = protect;
		this.unprotect = unprotect;
	}

	public StoredSession? Load()
	{
		byte[]? plain = null;
		try
		{
			if (!File.Exists(path))
			{
				return null;
			}
			plain = unprotect(File.ReadAllBytes(path));
			var session = ContractJson.TryDeserialize<StoredSession>(System.Text.Encoding.UTF8.GetString(plain));
			// A session with an empty token counts as absent, so callers never see a sign-in that
			// cannot authenticate.
			return session is { Token.Length: > 0 } ? session : null;
		}
		catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException or NotSupportedException)
		{
			return null;
		}
		finally
		{
			if (plain is not null)
			{
				// The decrypted bytes hold the token, so they are zeroed on every path, including
				// failures.
				Array.Clear(plain);
			}
		}
	}

	public void Save(StoredSession session)
	{
		var plain = System.Text.Encoding.UTF8.GetBytes(ContractJson.Serialize(session));
		try
		{
			var directory = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}
			var temp = path + ".tmp";
			// Only the protected bytes reach the disk; the side file is moved over the target so a
			// crash leaves the old session readable.
			File.WriteAllBytes(temp, protect(plain));
			File.Move(temp, path, overwrite: true);
		}
		finally
		{
			// Unlike Load, failures here propagate to the caller, but the plain bytes are still
			// cleared first.
			Array.Clear(plain);
		}
	}

	public void Clear()
	{
		try
		{
			File.Delete(path);
			File.Delete(path + ".tmp");
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
		}
	}
}

/// <summary>
/// A failure against the backend, carrying the error code the settings client shows.
/// </summary>
public sealed class BackendException(string errorCode, string message, int? statusCode = null, Exception? inner = null)
	: Exception(message, inner)
{
	public const string Unreachable = "BACKEND_UNREACHABLE";

	/// <summary>The TLS certificate is not the build's pinned one.</summary>
	public const string CertificateMismatch = "BACKEND_CERTIFICATE_MISMATCH";
	public const string InvalidResponse = "BACKEND_INVALID_RESPONSE";
	public const string Timeout = "BACKEND_TIMEOUT";

	public string ErrorCode { get; } = errorCode;
	public int? StatusCode { get; } = statusCode;
	public TimeSpan? RetryAfter { get; init; }
}

public sealed record ApiKeyBody(string ApiKey);

/// <summary>The backend's answer to a key check.</summary>
public sealed record KeyCheckResult(string Result, string Message);

/// <summary>
/// SHA-256 of a TLS certificate's DER bytes, and an <see cref="HttpMessageHandler"/>
/// pinned to exactly one fingerprint. The check is fingerprint equality and nothing
/// else, so hostname, proxy, and system certificate stores cannot weaken it.
/// </summary>
public static class PinnedHttp
{
	/// <summary>The lowercase hexadecimal fingerprint.</summary>
	public static string Fingerprint(ReadOnlySpan<byte> derCertificate) =>
		Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(derCertificate));

	/// <summary>
	/// Whether a fingerprint is a normalized SHA-256: 64 lowercase hexadecimal characters.
	/// </summary>
	public static bool IsValidFingerprint(string? value) =>
		value is { Length: 64 } && value.All(static c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

	/// <summary>
	/// A handler that succeeds only when the leaf certificate's SHA-256 equals
	/// <paramref name="certSha256Hex"/> (64 lowercase hexadecimal characters). Everything
	/// else the platform would check — chain, hostname, expiry — is replaced by the pin.
	/// </summary>
	public static HttpMessageHandler CreateHandler(string certSha256Hex)
	{
		// Rejecting uppercase or wrong-length input here keeps the fingerprint format strict, so a
		// mistyped pin fails at startup rather than on every connection.
		if (!IsValidFingerprint(certSha256Hex))
		{
			throw new ArgumentException("Der Zertifikats-Fingerprint muss aus 64 Hex-Zeichen in Kleinbuchstaben bestehen.", nameof(certSha256Hex));
		}
		var expected = Convert.FromHexString(certSha256Hex);
		return new SocketsHttpHandler
		{
			UseProxy = false,
			UseCookies = false,
			AllowAutoRedirect = false,
			ConnectTimeout = TimeSpan.FromSeconds(5),
			PooledConnectionLifetime = TimeSpan.FromMinutes(5),
			SslOptions = new System.Net.Security.SslClientAuthenticationOptions
			{
				EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
				RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate is not null
					&& System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
						System.Security.Cryptography.SHA256.HashData(certificate.GetRawCertData()),
						expected),
			},
		};
	}
}
