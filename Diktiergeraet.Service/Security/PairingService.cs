using System.Security.Cryptography;
using System.Text;
using Diktiergeraet.Contracts;

namespace Diktiergeraet.Service.Security;

/// <summary>
/// Time-limited pairing challenges. A fresh code per attempt, a few failures
/// before it burns, and a hard lifetime: an attacker on the LAN
/// gets five guesses against a 40-bit code.
/// </summary>
public sealed class PairingService(TimeProvider time)
{
    // Uppercase Crockford-ish: no chance of 0/O or 1/I confusion when the user
    // reads the code off the screen.
    public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    public const int CodeLength = 8;
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);
    public const int MaxFailedAttempts = 5;

    private readonly Lock _gate = new();
    private string? _code;
    private DateTimeOffset _expiresAt;
    private int _failedAttempts;

    public (string Code, DateTimeOffset ExpiresAt) Start()
    {
        lock (_gate)
        {
            // Calling Start again replaces any pending code and resets the failure count.
            _code = RandomNumberGenerator.GetString(Alphabet, CodeLength);
            _expiresAt = time.GetUtcNow() + CodeLifetime;
            _failedAttempts = 0;
            return (_code, _expiresAt);
        }
    }

    /// <summary>True when the candidate matches. Separators, spaces and case are
    /// ignored, so the user may type "ABCD 2345" however they remembered it.</summary>
    public bool TryConsume(string candidate)
    {
        // Normalizing happens outside the lock; it touches no shared state.
        var normalized = new string((from c in candidate where char.IsLetterOrDigit(c) select char.ToUpperInvariant(c)).ToArray());
        lock (_gate)
        {
            if (_code is null)
            {
                return false;
            }
            // An expired code is cleared on first use so later calls fail at the null check.
            if (time.GetUtcNow() >= _expiresAt)
            {
                _code = null;
                return false;
            }
            // Hashing both sides gives equal-length inputs, so FixedTimeEquals compares regardless
            // of candidate length.
            var candidateHash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
            var codeHash = SHA256.HashData(Encoding.UTF8.GetBytes(_code));
            if (CryptographicOperations.FixedTimeEquals(candidateHash, codeHash))
            {
                // A code matches once; a second consume with the same code fails.
                _code = null;
                return true;
            }
            // The fifth wrong guess clears the code; a new Start is needed.
            if (++_failedAttempts >= MaxFailedAttempts)
            {
                _code = null;
            }
            return false;
        }
    }
}

public sealed record Caller(CallerKind Kind, string Id, string DeviceId = "");
