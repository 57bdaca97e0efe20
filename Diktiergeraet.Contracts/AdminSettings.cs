/*
 * Immutable record of free minutes, registration mode and today's and monthly usage beside their
 * caps; only the monthly cap is nullable.
 */
namespace Diktiergeraet.Contracts;

public sealed record AdminSettings(
    int FreeMinutes,
    RegistrationMode Registration,
    int NewAccountsToday,
    int MaxNewAccountsPerDay,
    int NewAccountsPerNetworkPerDay,
    double AudioMinutesToday,
    double MaxDailyAudioMinutes,
    double AudioMinutesThisMonth,
    double? MaxMonthlyAudioMinutes);
