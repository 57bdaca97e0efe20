using Diktiergeraet.Contracts;
using Diktiergeraet.Core.Client;
using Diktiergeraet.Core.Session;
using Microsoft.Extensions.Time.Testing;

namespace Diktiergeraet.Tests.Core;

/// <summary>Stands in for the backend: answers each call with the next queued result or failure.</summary>
internal sealed class ScriptedBackend(params object[] answers) : IDictationBackend
{
    private readonly Queue<object> _answers = new(answers);
    public List<DictationMetadata> Sent { get; } = [];

    public Task<DictationResult> DictateAsync(DictationMetadata metadata, IReadOnlyList<byte[]> wavSegments, CancellationToken cancellationToken)
    {
        Sent.Add(metadata);
        return _answers.Dequeue() is Exception failure
            ? Task.FromException<DictationResult>(failure)
            : Task.FromResult((DictationResult)_answers.Last());
    }

    public static DictationResult Result(string text, params WarningCode[] warnings)
        => new(text, text, DictationContext.ShortReply, Confidence.High, warnings.Length > 0 ? warnings : [WarningCode.None], "1.0");

    public static BackendException Error(int status, string code) => new(code, "Fehler vom Dienst", status);
}
