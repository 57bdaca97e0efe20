using Diktiergeraet.Core.Formatting;

namespace Diktiergeraet.Core.Pipeline;

/// <summary>
/// Der regelbasierte Schein-Formatierer für Pipeline-Tests, Benches und den
/// <c>OfflineE2E</c>-Mock-Modus (SPEC-009 §7.4, §8.3; SPEC-010): reicht die Eingabe an den
/// <see cref="RuleBasedFormatter"/> weiter, ohne Netz.
/// </summary>
public sealed class MockFormatter : IFormatter
{
    private readonly RuleBasedFormatter _formatter = new();

    public Task<FormatterOutput> FormatAsync(FormatterInput input, CancellationToken cancellationToken)
    {
        // Cancellation is only observed before formatting; the synchronous rule-based call runs to
        // completion.
        cancellationToken.ThrowIfCancellationRequested();
        // Wrapped in a completed task since formatting is synchronous; exceptions from Format
        // propagate synchronously, not inside the task.
        return Task.FromResult(_formatter.Format(input));
    }
}
