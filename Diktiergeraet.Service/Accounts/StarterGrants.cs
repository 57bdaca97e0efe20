using System.Security.Cryptography;
using System.Text;
using Diktiergeraet.Service.Security;
using Microsoft.Data.Sqlite;

namespace Diktiergeraet.Service.Accounts;

/// <summary>
/// Merker für das Startguthaben pro E-Mail-Adresse (kanonisch geschrieben, mit HMAC-SHA256 über einem
/// geheimen Serverschlüssel gekürzt): liegt einer vor, bekommt diese Adresse kein Startguthaben
/// mehr. Beim Löschen des letzten Kontos mit einer Adresse wird der Merker freigegeben; Freigaben,
/// die länger als die Frist in den Optionen zurückliegen, entfernt <see cref="Purge"/>.
///
/// Adressen wie <c>a.b@gmail.com</c> (Gmail ignoriert Punkte im Namensteil) und
/// <c>a.b+x@gmail.com</c> (alles hinter einem Plus im Namensteil zählt nicht zur Adresse) tragen
/// dieselbe kanonische Form, googlemail.com steht auf gmail.com: alle Spielarten zusammen
/// bekommen also genau ein Startguthaben.
///
/// Der Schlüssel liegt in <c>data_dir/starter-grants.key</c> und wird beim Start gelesen oder
/// angelegt. Bei jedem Start gelten die Adressen der bestehenden Konten als vergeben.
/// </summary>
internal sealed class StarterGrants
{
    public const string KeyFileName = "starter-grants.key";

    private const int KeyLength = 32;

    private readonly byte[] _key;
    private readonly ServiceSettings _settings;

    public StarterGrants(AccountDatabase database, ServiceSettings settings, ILoggerFactory loggers)
    {
        _settings = settings;

        var keyPath = Path.Combine(settings.DataDirectory, KeyFileName);
        _key = LoadOrCreateKey(keyPath, loggers.CreateLogger("Diktiergeraet.Accounts"));

        // Runs on every start: each existing account's address counts as claimed, and a previously
        // released marker is occupied again.
        database.Run(db =>
        {
            foreach (var (email, createdAt) in db.Query(
                         "SELECT email, created_at FROM accounts",
                         reader => (email: reader.GetString(0), created: reader.GetInt64(1))))
            {
                // On conflict only released_at is reset; the original granted_at is kept.
                db.Exec(
                    "INSERT INTO starter_grants (email_key, granted_at, released_at) VALUES (@k, @at, NULL) " +
                    "ON CONFLICT(email_key) DO UPDATE SET released_at = NULL",
                    ("@k", KeyFor(email)), ("@at", createdAt));
            }
        });
    }

    /// <summary>HMAC der kanonischen Adresse als Hex-Schlüssel für die Merkertabelle.</summary>
    internal string KeyFor(string email) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(EmailRules.Canonical(email))));

    /// <summary>Liegt kein Merker vor, wird er eingetragen und true gemeldet; sonst wird ein freigegebener Merker wieder belegt und false gemeldet.</summary>
    internal bool Claim(Db db, string email, DateTimeOffset now)
    {
        var key = KeyFor(email);
        // A released marker still counts as existing, so deleting an account and registering again
        // with the same canonical address yields no new starter credit until Purge removes it.
        var exists = db.Scalar<long>("SELECT COUNT(*) FROM starter_grants WHERE email_key = @k", ("@k", key)) > 0;
        if (exists)
        {
            db.Exec("UPDATE starter_grants SET released_at = NULL WHERE email_key = @k", ("@k", key));
            return false;
        }

        db.Exec(
            "INSERT INTO starter_grants (email_key, granted_at, released_at) VALUES (@k, @now, NULL)",
            ("@k", key), ("@now", DbTime.ToDb(now)));
        return true;
    }

    /// <summary>Gibt den Merker frei, sofern kein anderes Konto dieselbe kanonische Adresse trägt.</summary>
    internal void Release(Db db, string deletedAccountId, string email, DateTimeOffset now)
    {
        var key = KeyFor(email);
        // Every other account is hashed because only the keyed hash is comparable; two stored
        // addresses that differ in spelling but share a canonical form match here.
        var remaining = db.Query("SELECT email FROM accounts WHERE id <> @id", reader => reader.GetString(0), ("@id", deletedAccountId));
        if (remaining.Any(other => KeyFor(other) == key))
        {
            return;
        }

        // Does nothing when no marker row exists for the key.
        db.Exec("UPDATE starter_grants SET released_at = @now WHERE email_key = @k", ("@now", DbTime.ToDb(now)), ("@k", key));
    }

    /// <summary>Entfernt Freigaben, die länger als die Frist zurückliegen; belegte Merker bleiben.</summary>
    internal void Purge(Db db, DateTimeOffset now) => db.Exec(
        "DELETE FROM starter_grants WHERE released_at IS NOT NULL AND released_at < @cutoff",
        ("@cutoff", DbTime.ToDb(now - TimeSpan.FromDays(_settings.StarterGrantRetentionDays))));

    private static byte[] LoadOrCreateKey(string path, ILogger logger)
    {
        if (File.Exists(path))
        {
            var existing = File.ReadAllBytes(path);
            // A file of any other length is replaced; every marker hashed with the old key then no
            // longer matches any address.
            if (existing.Length == KeyLength)
            {
                return existing;
            }

            logger.LogWarning("Der Schlüssel für die Merker des Startguthabens war unbrauchbar und wurde neu erzeugt.");
        }

        var key = RandomNumberGenerator.GetBytes(KeyLength);
        SecureFile.WriteAllBytes(path, key);
        return key;
    }
}
