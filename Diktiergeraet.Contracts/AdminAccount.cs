/*
 * Immutable record of one account's identity, creation time, granted and used seconds, and blocked
 * flag.
 */
namespace Diktiergeraet.Contracts;

public sealed record AdminAccount(
    string AccountId,
    string Email,
    DateTimeOffset CreatedAt,
    long GrantedSeconds,
    long UsedSeconds,
    bool Blocked);
