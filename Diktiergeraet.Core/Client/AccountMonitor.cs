namespace Diktiergeraet.Core.Client;

using System.Threading;
using Diktiergeraet.Contracts;

/// <summary>
/// The client's current view of the account's minute quota.
/// </summary>
public sealed record QuotaState(long GrantedSeconds, long RemainingSeconds, DateTimeOffset UpdatedAt)
{
	/// <summary>Whether nothing is left to transcribe.</summary>
	[System.Text.Json.Serialization.JsonIgnore]
	public bool Exhausted => RemainingSeconds <= 0;
}

/// <summary>What the settings window shows of the quota.</summary>
public sealed record QuotaView(string Text, double Fraction, string Hint, bool Exhausted);

/// <summary>
/// The German texts and conversions for the quota lines, kept in one place so every
/// part of the client speaks the same way.
/// </summary>
public static class QuotaDisplay
{
	public const string ExhaustedText = "Dein kostenloses Minutenguthaben ist aufgebraucht.";
	public const string UnknownText = "Dein Minutenguthaben konnte noch nicht abgerufen werden.";

	/// <summary>Seconds shown as whole minutes, never negative.</summary>
	public static long Minutes(long seconds) => Math.Max(0, seconds) / 60;

	/// <summary>“Noch X von Y Minuten verfügbar”.</summary>
	public static string Remaining(long grantedSeconds, long remainingSeconds) =>
		string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Noch {Minutes(remainingSeconds)} von {Minutes(grantedSeconds)} Minuten verfügbar");

	/// <summary>The bar's fill, between 0 and 1.</summary>
	public static double Fraction(long grantedSeconds, long remainingSeconds) =>
		grantedSeconds > 0 ? Math.Clamp((double)remainingSeconds / grantedSeconds, 0, 1) : 0;

	/// <summary>The note announcing a remaining quota of <paramref name="minutes"/>.</summary>
	public static string Warning(int minutes) =>
		minutes == 1 ? "Du hast noch 1 Minute." : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Du hast noch {minutes} Minuten.");

	/// <summary>“zuletzt aktualisiert 09.05.2026, 12:34 Uhr”, in <paramref name="zone"/>.</summary>
	public static string LastUpdated(DateTimeOffset at, TimeZoneInfo zone) =>
		string.Create(System.Globalization.CultureInfo.InvariantCulture, $"zuletzt aktualisiert {TimeZoneInfo.ConvertTime(at, zone):dd.MM.yyyy, HH:mm} Uhr");

	/// <summary>
	/// What the window shows. Without a cached value the usage line says the value
	/// could not be retrieved yet — never a guessed number. Offline it shows the hint.
	/// </summary>
	public static QuotaView Describe(QuotaState? state, bool online, TimeZoneInfo zone)
	{
		if (state is null)
		{
			// No cached value yields an empty bar and no hint, never a guessed figure.
			return new QuotaView(UnknownText, 0, "", false);
		}
		// The "last updated" hint only appears offline; while online an empty hint keeps the line
		// blank.
		var hint = online ? "" : LastUpdated(state.UpdatedAt, zone);
		// An exhausted quota shows the fixed text and an empty bar, even when the granted value is
		// positive.
		return state.Exhausted
			? new QuotaView(ExhaustedText, 0, hint, true)
			: new QuotaView(
				Remaining(state.GrantedSeconds, state.RemainingSeconds),
				Fraction(state.GrantedSeconds, state.RemainingSeconds),
				hint,
				false);
	}
}

/// <summary>The last quota the client saw and when, kept in a file.</summary>
public sealed class QuotaCache
{
	public const string FileName = "account-quota.json";

	private string path;

	public QuotaCache(string path) => this.path = path;

	public QuotaState? Load()
	{
		try
		{
			if (File.Exists(path))
			{
				var state = ContractJson.TryDeserialize<QuotaState>(File.ReadAllText(path));
				// A negative granted value is treated as unreadable, so the window falls back to
				// the "not yet retrieved" text rather than showing a number.
				if (state is not null && state.GrantedSeconds >= 0)
				{
					return state;
				}
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
		return null;
	}

	public void Save(QuotaState state)
	{
		try
		{
			var directory = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(directory))
			{
				Directory.CreateDirectory(directory);
			}
			var temp = path + ".tmp";
			File.WriteAllText(temp, ContractJson.Serialize(state));
			// Writing to a side file and then moving it over the target means a crash mid-write
			// leaves the previous cache intact instead of a truncated file.
			File.Move(temp, path, overwrite: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
	}

	public void Delete()
	{
		try
		{
			File.Delete(path);
			// The side file is removed too, so a half-finished save cannot outlive a sign-out.
			File.Delete(path + ".tmp");
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
	}
}

/// <summary>
/// Keeps the client's copy of the account quota: refreshed from the backend, updated
/// by every reported quota, warns when a warning is reported, and falls back to the
/// cached value with a "last updated" marker when the backend is unreachable.
/// </summary>
public sealed class AccountMonitor
{
	private readonly AccountClient _client;
	private readonly QuotaCache _cache;
	private readonly TimeProvider _time;
	private AccountInfo? _account;
	private QuotaState? _quota;
	private bool _online;
	private readonly Lock _gate = new();

	public AccountMonitor(AccountClient client, QuotaCache cache, TimeProvider? time = null)
	{
		_client = client;
		_cache = cache;
		_time = time ?? TimeProvider.System;
		// Nothing of a previous sign-in may be shown while signed out.
		if (client.IsSignedIn) _quota = cache.Load();
		else cache.Delete();
		// Handlers are attached only after the initial load or delete, so the constructor's own
		// state is in place before any event arrives.
		client.QuotaReported += OnQuotaReported;
		client.SessionChanged += OnSessionChanged;
	}

	public AccountInfo? Account
	{
		get
		{
			lock (_gate)
			{
				return _account;
			}
		}
	}

	public QuotaState? Quota
	{
		get
		{
			lock (_gate)
			{
				return _quota;
			}
		}
	}

	public bool Online
	{
		get
		{
			lock (_gate)
			{
				return _online;
			}
		}
	}

	public event Action? Changed;
	public event Action<string>? Warning;

	public QuotaView View(TimeZoneInfo zone)
	{
		lock (_gate)
		{
			return QuotaDisplay.Describe(_quota, _online, zone);
		}
	}

	/// <summary>
	/// Re-reads the account. Returns false when the backend cannot be reached, leaving
	/// the cached value in place.
	/// </summary>
	public async Task<bool> RefreshAsync(CancellationToken cancellationToken)
	{
		if (!_client.IsSignedIn)
		{
			return false;
		}
		try
		{
			Apply(await _client.GetAccountAsync(cancellationToken).ConfigureAwait(false));
			return true;
		}
		catch (BackendException)
		{
			// Only the online flag changes on failure; the cached quota stays and the window
			// switches to the "last updated" hint.
			lock (_gate)
			{
				_online = false;
			}
			Changed?.Invoke();
			return false;
		}
	}

	/// <summary>Applies authoritative account data (sign-in or refresh) and caches it.</summary>
	public void Apply(AccountInfo account)
	{
		// The timestamp is taken from the injected clock, so the "last updated" hint reflects when
		// the client received the value, not a backend time.
		// The quota is optional; without it the last known quota stays.
		var state = account.Quota is { } quota ? new QuotaState(quota.GrantedSeconds, quota.RemainingSeconds, _time.GetUtcNow()) : null;
		lock (_gate)
		{
			_account = account;
			_quota = state ?? _quota;
			_online = true;
			// Saved under the lock, so the file gets the quotas and a sign-out's delete in the
			// order the state got them; Changed is raised outside so handlers never run while
			// holding it.
			if (state is not null) _cache.Save(state);
		}
		Changed?.Invoke();
	}

	private void OnQuotaReported(QuotaUpdate update)
	{
		var state = new QuotaState(update.GrantedSeconds, update.RemainingSeconds, _time.GetUtcNow());
		lock (_gate)
		{
			_quota = state;
			_online = true;
			_cache.Save(state);
		}
		Changed?.Invoke();
		// The warning is raised after the state is stored and Changed has fired, so listeners that
		// re-read the quota already see the reported value.
		if (update.WarningMinutes is { } minutes)
		{
			Warning?.Invoke(QuotaDisplay.Warning(minutes));
		}
	}

	private void OnSessionChanged()
	{
		// Only a sign-out clears data; a session that is still signed in leaves the quota
		// untouched.
		if (_client.IsSignedIn)
		{
			return;
		}
		// All account data is dropped once the session ends.
		lock (_gate)
		{
			_account = null;
			_quota = null;
			_online = false;
			_cache.Delete();
		}
		Changed?.Invoke();
	}
}
