/*
 * Counts seconds of audio used today and this month in one State record that is kept in
 * usage.json. Every read and update passes through Current, which rolls the day and month forward
 * from local time without storing the result, so a rollover reaches the file only with the next
 * TryReserve or Refund. TryReserve checks the monthly limit, then the daily one, and adds to both
 * counters only if both pass; Refund subtracts from both. A single lock guards state and file.
 */
using System.Text.Json;
using Diktiergeraet.Service.Security;

namespace Diktiergeraet.Service.Usage;

/// <summary>
/// Persists the daily and monthly audio-seconds accounting across restarts.
/// The file is rewritten on every update; both counters reset when
/// the corresponding calendar period rolls over.
/// </summary>
public sealed class AudioBudget
{
    private readonly Lock _gate = new();
    private readonly string _path;
    private readonly double _limitSeconds;
    private readonly double _monthlyLimitSeconds;
    private readonly TimeProvider _time;
    private State _state;

    public AudioBudget(ServiceSettings settings, TimeProvider time)
    {
        _path = Path.Combine(settings.DataDirectory, "usage.json");
        // Minutes become seconds, e.g. 30 gives 1800. A daily limit of 0 rejects any positive
        // reservation.
        _limitSeconds = settings.MaxDailyAudioMinutes * 60;
        _monthlyLimitSeconds = settings.MaxMonthlyAudioMinutes * 60;
        _time = time;
        _state = Load();
    }

    public double LimitMinutes => _limitSeconds / 60;
    /// <summary>
    /// A monthly limit of zero or less switches that check off and reports null.
    /// </summary>
    public double? MonthlyLimitMinutes => _monthlyLimitSeconds > 0 ? _monthlyLimitSeconds / 60 : null;

    public double UsedMinutesToday
    {
        get
        {
            lock (_gate)
            {
                // Current does not assign _state, so reading never writes the file.
                return Current().Seconds / 60;
            }
        }
    }

    public double UsedMinutesThisMonth
    {
        get
        {
            lock (_gate)
            {
                return Current().MonthSeconds / 60;
            }
        }
    }

    public BudgetCheck TryReserve(double seconds)
    {
        lock (_gate)
        {
            var state = Current();
            // Monthly is checked first, so when both limits would be exceeded the monthly result
            // wins. With 1800 allowed and 1750 used, 60 more gives 1810 and is refused; exactly
            // 1800 is accepted.
            if ((_monthlyLimitSeconds > 0) && (state.MonthSeconds + seconds > _monthlyLimitSeconds))
            {
                return BudgetCheck.MonthlyLimitReached;
            }
            if (state.Seconds + seconds > _limitSeconds)
            {
                return BudgetCheck.DailyLimitReached;
            }
            // A refused reservation changes nothing and writes nothing.
            _state = state with { Seconds = state.Seconds + seconds, MonthSeconds = state.MonthSeconds + seconds };
            Save();
            return BudgetCheck.Reserved;
        }
    }

    /// <summary>For aborted sessions: their audio was never dictated.</summary>
    public void Refund(double seconds)
    {
        lock (_gate)
        {
            var state = Current();
            // Clamped at zero: a refund arriving after midnight meets a reset day counter and
            // leaves it at 0.
            _state = state with
            {
                Seconds = Math.Max(0, state.Seconds - seconds),
                MonthSeconds = Math.Max(0, state.MonthSeconds - seconds)
            };
            Save();
        }
    }

    /// <summary>
    /// Local time, so days and months roll at local midnight, not UTC.
    /// </summary>
    private string Today() => _time.GetLocalNow().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    private string ThisMonth() => _time.GetLocalNow().ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

    private State Current()
    {
        var today = Today();
        var month = ThisMonth();
        var state = _state;
        if (state.Month != month)
        {
            // Seed the new month with today's usage if today already counted against it.
            state = state with { Month = month, MonthSeconds = state.Date == today ? state.Seconds : 0 };
        }
        // A new day starts at zero seconds; the month counter is untouched.
        return state.Date == today ? state : state with { Date = today, Seconds = 0 };
    }

    private State Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                var loaded = JsonSerializer.Deserialize<State>(File.ReadAllText(_path));
                // A file without Date falls through to a fresh state.
                if (loaded?.Date is not null)
                {
                    // Old files have no Month key; an empty one forces the month rollover
                    // (which against today's date keeps today's seconds as the month's start).
                    return loaded with { Month = loaded.Month ?? "" };
                }
            }
        }
        catch (JsonException)
        {
        }
        // Also reached after a parse error; I/O errors propagate instead.
        return new State(Today(), 0, ThisMonth(), 0);
    }

    private void Save()
    {
        // No options here, so the file uses PascalCase names, unlike devices.json.
        SecureFile.WriteAllBytes(_path, JsonSerializer.SerializeToUtf8Bytes(_state));
    }

    private sealed record State(string Date, double Seconds, string Month = "", double MonthSeconds = 0);
}
