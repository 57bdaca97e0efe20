using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Diktiergeraet.Service.Accounts;

/// <summary>
/// The service's own persistent state: accounts, challenges, sessions, usage.
/// All timestamps are Unix milliseconds (UTC); account days are UTC days too.
///
/// SQLite is opened without pooling and serialised behind one lock. Every
/// unit of work runs inside an explicit transaction, and every unit of time
/// comes in through a parameter, never read from the clock inside SQL.
/// </summary>
public sealed class AccountDatabase : IDisposable
{
    public const string FileName = "accounts.db";

    // v2: Marketing-Einwilligung ist nachweisbar (→ Accounts.GrantMarketingAsync)
    // v3: serverseitige Zugangscodes & Starter-Grant-Markierung (→ Settings.cs, StarterGrants.cs)
    // Jede Stufe wird in genau einer Transaktion aufgespielt; ein Aufruf läuft
    // alle nicht angewendeten Stufen der Reihe nach durch. Wer von v1 kommt,
    // passiert beide – der Dienst baut sich bis v3 hoch, statt auf der alten
    // Datei fehlende Tabellen zu suchen.
    internal const int SchemaVersion = 3;

    /// <summary>
    /// Adds the two consent timestamp columns to an existing v1 table; rows already present get
    /// NULL in both.
    /// </summary>
    private const string UpgradeToVersion2 = """
        ALTER TABLE accounts ADD COLUMN marketing_granted_at INTEGER;
        ALTER TABLE accounts ADD COLUMN marketing_revoked_at INTEGER;
        """;

    /// <summary>
    /// Creates the v3 tables; it is also appended to Schema, so a fresh file and an upgraded file
    /// end with the same tables.
    /// </summary>
    private const string UpgradeToVersion3 = """
        CREATE TABLE settings (
            key TEXT PRIMARY KEY,
            value TEXT NOT NULL,
            updated_at INTEGER NOT NULL
        );
        CREATE TABLE starter_grants (
            email_key TEXT PRIMARY KEY,
            granted_at INTEGER NOT NULL,
            released_at INTEGER
        );
        """;

    /// <summary>
    /// Runs on every start, so no account keeps analytics consent across a restart; the WHERE
    /// clause limits the write to rows that actually change.
    /// </summary>
    private const string ClearAnalyticsConsent =
        "UPDATE accounts SET analytics_opt_in = 0 WHERE analytics_opt_in <> 0";

    /// <summary>
    /// Full schema for a fresh file: the v2 consent columns are already inline in accounts and the
    /// v3 tables come from the concatenated upgrade, so a new file needs only the version stamp to
    /// count as version 3.
    /// </summary>
    private const string Schema = """
        CREATE TABLE accounts (
            id TEXT PRIMARY KEY,
            email TEXT NOT NULL UNIQUE,
            name TEXT NOT NULL,
            usage TEXT NOT NULL,
            marketing_opt_in INTEGER NOT NULL DEFAULT 0,
            analytics_opt_in INTEGER NOT NULL DEFAULT 0,
            created_at INTEGER NOT NULL,
            verified_at INTEGER,
            blocked INTEGER NOT NULL DEFAULT 0,
            granted_seconds INTEGER NOT NULL,
            used_seconds INTEGER NOT NULL DEFAULT 0,
            reserved_seconds INTEGER NOT NULL DEFAULT 0,
            warned_minutes INTEGER,
            quota_updated_at INTEGER NOT NULL,
            marketing_granted_at INTEGER,
            marketing_revoked_at INTEGER
        );
        CREATE TABLE challenges (
            id TEXT PRIMARY KEY,
            kind TEXT NOT NULL,
            account_id TEXT,
            email TEXT NOT NULL,
            name TEXT,
            usage TEXT,
            marketing_opt_in INTEGER NOT NULL DEFAULT 0,
            invite_code TEXT,
            code_hash TEXT NOT NULL,
            platform TEXT NOT NULL,
            device_name TEXT NOT NULL,
            created_at INTEGER NOT NULL,
            expires_at INTEGER NOT NULL,
            attempts INTEGER NOT NULL DEFAULT 0,
            consumed INTEGER NOT NULL DEFAULT 0
        );
        CREATE TABLE sessions (
            device_id TEXT PRIMARY KEY,
            account_id TEXT NOT NULL,
            device_name TEXT NOT NULL,
            platform TEXT NOT NULL,
            token_hash TEXT NOT NULL UNIQUE,
            previous_hash TEXT,
            previous_valid_until INTEGER,
            created_at INTEGER NOT NULL,
            last_seen_at INTEGER NOT NULL,
            expires_at INTEGER NOT NULL
        );
        CREATE INDEX sessions_account ON sessions(account_id);
        CREATE INDEX sessions_previous ON sessions(previous_hash);
        CREATE TABLE jobs (
            account_id TEXT NOT NULL,
            client_session_id TEXT NOT NULL,
            state TEXT NOT NULL,
            seconds INTEGER NOT NULL,
            audio_hash TEXT,
            created_at INTEGER NOT NULL,
            finished_at INTEGER,
            day TEXT NOT NULL,
            error_code TEXT,
            duration_ms INTEGER,
            platform TEXT NOT NULL,
            app_version TEXT NOT NULL,
            replays INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (account_id, client_session_id)
        );
        CREATE INDEX jobs_day ON jobs(day);
        CREATE TABLE invites (
            code TEXT PRIMARY KEY,
            owner_account_id TEXT,
            created_at INTEGER NOT NULL,
            expires_at INTEGER NOT NULL,
            max_uses INTEGER NOT NULL,
            uses INTEGER NOT NULL DEFAULT 0,
            revoked INTEGER NOT NULL DEFAULT 0
        );
        CREATE INDEX invites_owner ON invites(owner_account_id);
        CREATE TABLE daily (
            day TEXT PRIMARY KEY,
            jobs INTEGER NOT NULL DEFAULT 0,
            audio_seconds INTEGER NOT NULL DEFAULT 0
        );
        CREATE TABLE daily_errors (
            day TEXT NOT NULL,
            error_code TEXT NOT NULL,
            count INTEGER NOT NULL DEFAULT 0,
            PRIMARY KEY (day, error_code)
        );
        """ + UpgradeToVersion3;

    /// <summary>
    /// Shared by every Run call and only touched while _gate is held, including disposal.
    /// </summary>
    private readonly SqliteConnection _connection;
    private readonly Lock _gate = new();

    public AccountDatabase(ServiceSettings settings)
    {
        Directory.CreateDirectory(settings.DataDirectory);
        var path = Path.Combine(settings.DataDirectory, FileName);
        // Checked before Open, because opening creates the file; the result decides whether
        // permissions are tightened.
        var existed = File.Exists(path);
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Pooling = false, // one connection, one gate; pooling would hide state
        }.ToString());
        _connection.Open();
        if (!existed && !OperatingSystem.IsWindows())
        {
            // Owner read and write only, applied just to a file this process created, so an
            // existing file's mode is left alone.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        // Runs on the bare connection, before Run below opens the first transaction.
        using (var pragma = _connection.CreateCommand())
        {
            // busy_timeout: a submit must never block for long, and
            // contention is not our workload.
            pragma.CommandText =
                "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;";
            pragma.ExecuteNonQuery();
        }

        Run(db =>
        {
            // A brand-new file reports 0, which takes the full-schema branch; a file from version
            // 1 reports 1 and gets both upgrade steps in order.
            var version = db.Scalar<long>("PRAGMA user_version");
            // Any file stamped above 3 is refused before a single statement writes to it.
            if (version > SchemaVersion)
            {
                throw new InvalidOperationException(
                    "Die Kontodatenbank stammt von einer neueren Version des Dienstes.");
            }
            if (version < 1)
            {
                // Eine frische Datei: das ganze Schema in einem Zug.
                db.Exec(Schema);
            }
            else
            {
                // Steps are cumulative: version 2 skips this one and runs only the v3 step, while
                // version 3 runs neither.
                if (version < 2)
                {
                    db.Exec(UpgradeToVersion2);
                }
                if (version < 3)
                {
                    db.Exec(UpgradeToVersion3);
                }
            }
            if (version < SchemaVersion)
            {
                // Only written when something was applied; a file already at version 3 keeps its
                // stamp untouched.
                db.Exec("PRAGMA user_version = " + SchemaVersion);
            }
            db.Exec(ClearAnalyticsConsent);
        });
    }

    /// <summary>
    /// Runs one unit of work inside its own transaction and returns its
    /// value. Rollback on any exception — partial writes never become
    /// visible. Every database operation of the service goes through here,
    /// which is how the single-writer invariant is kept.
    /// </summary>
    internal T Run<T>(Func<Db, T> work)
    {
        // Holding the lock for the whole unit of work means two callers never share the
        // transaction or interleave statements on the one connection.
        lock (_gate)
        {
            using var transaction = _connection.BeginTransaction();
            // If work throws, Commit is skipped and disposing the transaction rolls it back, so
            // none of its writes remain.
            var result = work(new Db(_connection, transaction));
            transaction.Commit();
            return result;
        }
    }

    /// <summary>
    /// Adapter for work with no result; the 0 is discarded.
    /// </summary>
    internal void Run(Action<Db> work) => Run(db =>
    {
        work(db);
        return 0;
    });

    public void Dispose()
    {
        // Taken under the lock so a Run in progress finishes before the connection closes.
        lock (_gate) _connection.Dispose();
    }
}

/// <summary>Parameterised statement execution within one transaction.</summary>
internal readonly struct Db(SqliteConnection connection, SqliteTransaction transaction)
{
    /// <summary>
    /// Returns the number of rows the statement changed, so callers can tell whether a guarded
    /// UPDATE matched anything.
    /// </summary>
    public int Exec(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Create(sql, parameters);
        return command.ExecuteNonQuery();
    }

    public T? Scalar<T>(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = Create(sql, parameters);
        var value = command.ExecuteScalar();
        // SQL NULL or no row gives default. Otherwise the value is converted to T or, for a
        // nullable T, to its underlying type, so an integer column read as long? becomes a long
        // inside the nullable.
        return value is null or DBNull ? default : (T)Convert.ChangeType(
            value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
    }

    public List<T> Query<T>(string sql, Func<SqliteDataReader, T> map,
        params (string Name, object? Value)[] parameters)
    {
        using var command = Create(sql, parameters);
        using var reader = command.ExecuteReader();
        var result = new List<T>();
        while (reader.Read()) result.Add(map(reader));
        return result;
    }

    /// <summary>
    /// Maps only the first row and ignores any further ones; no row gives null.
    /// </summary>
    public T? Single<T>(string sql, Func<SqliteDataReader, T> map,
        params (string Name, object? Value)[] parameters) where T : class
    {
        using var command = Create(sql, parameters);
        using var reader = command.ExecuteReader();
        return reader.Read() ? map(reader) : null;
    }

    private SqliteCommand Create(string sql,
        IEnumerable<(string Name, object? Value)> parameters)
    {
        var command = connection.CreateCommand();
        // Binding the command to the current transaction keeps its statements inside the unit of
        // work Run opened.
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // C# null becomes DBNull so the parameter is bound as SQL NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return command;
    }
}

internal static class DbTime
{
    /// <summary>
    /// Stored form of every timestamp: for example, one and a half seconds after the Unix epoch is
    /// stored as 1500.
    /// </summary>
    public static long ToDb(this DateTimeOffset value) => value.ToUnixTimeMilliseconds();
    public static DateTimeOffset FromDb(long value) => DateTimeOffset.FromUnixTimeMilliseconds(value);
    public static DateTimeOffset Instant(this SqliteDataReader reader, int ordinal) =>
        FromDb(reader.GetInt64(ordinal));
    public static string? NullableString(this SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    public static long? NullableLong(this SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetInt64(ordinal);
    /// <summary>
    /// Converts to UTC before formatting, so an instant at 01:00 with a +02:00 offset falls on the
    /// previous calendar day.
    /// </summary>
    public static string Day(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
