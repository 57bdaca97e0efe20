using Diktiergeraet.Contracts;

namespace Diktiergeraet.Core.Client;

/// <summary>A finished take handed to the pending store: what was sent, the audio, and when it was heard.</summary>
public sealed record PendingCapture(DictationMetadata Metadata, byte[] Pcm, DateTimeOffset RecordedAt);
