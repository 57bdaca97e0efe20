namespace Diktiergeraet.Core.Session;

/// <summary>
/// The stages of one dictation and the triggers that move between them. Every Start opens a new
/// session id; a trigger that names an older session, or that does not apply in the current
/// state, changes nothing and returns false.
/// </summary>
public sealed class DictationStateMachine
{
    private readonly Lock _gate = new();

    public DictationState State { get; private set; } = DictationState.Idle;
    public long SessionId { get; private set; }

    /// <summary>Raised after every transition, outside the lock: from, to, trigger.</summary>
    public event Action<DictationState, DictationState, DictationTrigger>? Changed;

    public bool TryFire(DictationTrigger trigger, long? session = null)
    {
        DictationState from;
        DictationState to;
        lock (_gate)
        {
            if (session is { } id && id != SessionId) return false;
            from = State;
            DictationState? next = (from, trigger) switch
            {
                (DictationState.Idle, DictationTrigger.Start) => DictationState.Recording,
                (DictationState.Recording, DictationTrigger.Confirm) => DictationState.Processing,
                // A recording that could not start (microphone) ends without a preview.
                (DictationState.Recording, DictationTrigger.Cancel or DictationTrigger.ProcessingFailed) => DictationState.Idle,
                (DictationState.Processing, DictationTrigger.Cancel) => DictationState.Idle,
                (DictationState.Processing, DictationTrigger.ResultReady) => DictationState.Inserting,
                (DictationState.Processing, DictationTrigger.ProcessingFailed) => DictationState.Preview,
                (DictationState.Inserting, DictationTrigger.Inserted) => DictationState.Idle,
                (DictationState.Inserting, DictationTrigger.InsertBlocked) => DictationState.Preview,
                (DictationState.Preview, DictationTrigger.Retry) => DictationState.Processing,
                (DictationState.Preview, DictationTrigger.PreviewClosed or DictationTrigger.Cancel) => DictationState.Idle,
                _ => null,
            };
            if (next is null) return false;
            to = next.Value;
            State = to;
            if (trigger == DictationTrigger.Start) SessionId++;
        }
        Changed?.Invoke(from, to, trigger);
        return true;
    }
}
