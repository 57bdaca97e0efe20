using Diktiergeraet.Core.Formatting;

namespace Diktiergeraet.Core.Pipeline;

/// <summary>
/// Turns a verbatim transcript into formatted text.
/// </summary>
public interface IFormatter
{
    /// <summary>
    /// The formatter receives a verbatim transcript, not audio.
    /// </summary>
    Task<FormatterOutput> FormatAsync(FormatterInput input, CancellationToken cancellationToken);
}
