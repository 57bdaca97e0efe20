using Diktiergeraet.Contracts;
using Diktiergeraet.Service.Pipeline;
using Diktiergeraet.Service.Security;
using Diktiergeraet.Service.Usage;

namespace Diktiergeraet.Service.Http;

/// <summary>
/// Betriebszustand für /api/v1/status. Wird pro Aufruf neu gelesen — der Status ist
/// kein Schnappschuss vom Start, sondern zeigt, was der Dienst jetzt kann.
/// </summary>
public sealed class StatusReporter(ServiceSettings settings, KeyVault vault, IProviderFactory providers, PromptAssets assets, AudioBudget budget)
{
    /// <summary>
    /// Rounded to two decimals here only; the budget itself keeps full precision, and the limit is
    /// passed through as configured.
    /// </summary>
    public ServiceStatusResponse Current() => new(
        providers.Mode,
        vault.IsConfigured,
        settings.TranscriptionModel,
        settings.FormatModel,
        assets.FormatPromptVersion,
        settings.LanEnabled,
        Math.Round(budget.UsedMinutesToday, 2),
        budget.LimitMinutes);
}
