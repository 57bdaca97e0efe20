using Diktiergeraet.Core.Session;

namespace Diktiergeraet.Core.Client;

/// <summary>
/// Delivers one finished transcription into a focused target and reports how it went.
/// </summary>
public interface ITextInserter
{
    /// <summary>
    /// Inserts <paramref name="text"/> into <paramref name="target"/>.
    /// </summary>
    Task<InsertOutcome> InsertAsync(TargetSnapshot target, string text, CancellationToken cancellationToken);
}
