/*
 * Immutable record pairing granted and remaining seconds with an optional warning minute count.
 */
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
namespace Diktiergeraet.Core.Client;
public sealed record QuotaUpdate(long GrantedSeconds, long RemainingSeconds, int? WarningMinutes);
