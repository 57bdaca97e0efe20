using Diktiergeraet.Contracts;

namespace Diktiergeraet.Core.Client;

/// <summary>
/// The client's view of the backend for dictation requests.
/// </summary>
public interface IDictationBackend
{
    /// <summary>
    /// Uploads the recording and waits until the backend has produced text — or failed.
    /// </summary>
    Task<DictationResult> DictateAsync(DictationMetadata metadata, IReadOnlyList<byte[]> wavSegments, CancellationToken cancellationToken);
}
