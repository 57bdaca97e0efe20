/*
 * Keeps the free-minute allowance and the registration mode in memory, starting from the
 * configured values and overriding each with a valid stored row from the settings table. Stored
 * values that fail to parse or fall out of range are ignored, so the configured value stays.
 * Update checks the request, writes only the fields it carries, and then changes the in-memory
 * values inside the same lock that the getters take.
 */
using System.Globalization;
using Diktiergeraet.Contracts;
using Microsoft.Data.Sqlite;

namespace Diktiergeraet.Service.Accounts;

/// <summary>
/// Die Werte aus <c>appsettings.json</c> sind die Voreinstellung; abweichende Werte, die der
/// Admin im Adminbereich gesetzt hat, liegen in der Tabelle <c>settings</c> und überschreiben sie beim
/// Start. Änderungen über <see cref="Update"/> gelten sofort.
/// </summary>
internal sealed class RuntimeSettings
{
    public const int MaxFreeMinutes = 100_000;

    private const string FreeMinutesKey = "free_minutes";
    private const string RegistrationKey = "registration";

    private readonly AccountDatabase _database;
    private readonly TimeProvider _time;
    private readonly Lock _gate = new();

    private int _freeMinutes;
    private RegistrationMode _registration;

    public RuntimeSettings(AccountDatabase database, ServiceSettings settings, TimeProvider time)
    {
        _database = database;
        _time = time;

        _freeMinutes = settings.FreeMinutes;
        _registration = settings.Registration;

        foreach (var (key, value) in database.Run(db => db.Query(
                     "SELECT key, value FROM settings",
                     reader => (key: reader.GetString(0), value: reader.GetString(1)))))
        {
            // NumberStyles.None rejects signs and whitespace, so "-5" fails to parse, and the
            // upper bound limits stored values to 0 through 100000.
            if (key == FreeMinutesKey && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var minutes) && minutes <= MaxFreeMinutes)
            {
                _freeMinutes = minutes;
            }
            else if (key == RegistrationKey && Enum.TryParse<RegistrationMode>(value, ignoreCase: true, out var mode) && Enum.IsDefined(mode))
            {
                // Enum.TryParse also accepts numeric strings such as "7", so Enum.IsDefined keeps
                // out values that name no member.
                _registration = mode;
            }
        }
    }

    public int FreeMinutes
    {
        get { using (_gate.EnterScope()) { return _freeMinutes; } }
    }

    public RegistrationMode Registration
    {
        get { using (_gate.EnterScope()) { return _registration; } }
    }

    /// <summary>Schreibt die gesetzten Werte; was nicht im Body stand, bleibt unverändert. Liefert bei ungültigen Werten einen Fehler, sonst null.</summary>
    public ApiFailure? Update(AdminSettingsRequest request)
    {
        // A missing value passes; -1 or 100001 is rejected here before anything is written.
        if (request.FreeMinutes is { } minutes and (< 0 or > MaxFreeMinutes))
        {
            return ApiFailure.Invalid($"free_minutes muss zwischen 0 und {MaxFreeMinutes} liegen.");
        }

        // Taken once, so both rows written in this call get the same updated_at.
        var now = DbTime.ToDb(_time.GetUtcNow());

        using (_gate.EnterScope())
        {
            _database.Run(db =>
            {
                if (request.FreeMinutes is { } minutes)
                {
                    Store(db, FreeMinutesKey, minutes.ToString(CultureInfo.InvariantCulture), now);
                }

                if (request.Registration is { } mode)
                {
                    // Stored in upper case; the constructor parses with ignoreCase, so the value
                    // reads back.
                    Store(db, RegistrationKey, mode.ToString().ToUpperInvariant(), now);
                }
            });

            // Runs only after the database write returns, so if it throws, memory keeps the old
            // values.
            _freeMinutes = request.FreeMinutes ?? _freeMinutes;
            _registration = request.Registration ?? _registration;
        }

        return null;
    }

    /// <summary>
    /// The upsert on key keeps one row per setting.
    /// </summary>
    private static void Store(Db db, string key, string value, long now) => db.Exec(
        "INSERT INTO settings (key, value, updated_at) VALUES (@k, @v, @now) " +
        "ON CONFLICT(key) DO UPDATE SET value = excluded.value, updated_at = excluded.updated_at",
        ("@k", key), ("@v", value), ("@now", now));
}
