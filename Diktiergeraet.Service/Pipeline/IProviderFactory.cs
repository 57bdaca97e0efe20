using Diktiergeraet.Core.Pipeline;

namespace Diktiergeraet.Service.Pipeline;

/// <summary>Picks the transcriber and formatter for a job.</summary>
public interface IProviderFactory
{
    /// <summary>
    /// Names which provider setup Create returns, so callers can report or branch on it.
    /// </summary>
    string Mode { get; }

    (ITranscriber Transcriber, IFormatter Formatter) Create();
}
