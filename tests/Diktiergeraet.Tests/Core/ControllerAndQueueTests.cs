/*
 * Tests DictationController and PendingQueue against in-memory fakes. ScriptedBackend replays a
 * fixed script of results and failures in call order and records every metadata sent, so a test
 * can check both the outcome and what left the client. The controller tests use a fake recorder,
 * focus probe and inserter whose switches (Take, Broken, Fails, Works) pick each branch, with a
 * FakeTimeProvider driving timers such as retention expiry. The queue tests store takes in a temp
 * directory per test with identity byte transforms and reopen it to see what survives a restart.
 */
using Diktiergeraet.Contracts;
using Diktiergeraet.Core.Client;
using Diktiergeraet.Core.Session;
using Microsoft.Extensions.Time.Testing;

namespace Diktiergeraet.Tests.Core;

/// <summary>Stands in for the backend: answers each call with the next queued result or failure.</summary>
internal sealed class ScriptedBackend(params object[] answers) : IDictationBackend
{
    /// <summary>
    /// Queue.Dequeue throws InvalidOperationException once the script is used up, so any send
    /// beyond the planned calls makes the test fail.
    /// </summary>
    private readonly Queue<object> _answers = new(answers);
    public List<DictationMetadata> Sent { get; } = [];

    public Task<DictationResult> DictateAsync(DictationMetadata metadata, IReadOnlyList<byte[]> wavSegments, CancellationToken cancellationToken)
    {
        // Metadata is recorded before the answer is taken, so calls that fail are counted too.
        Sent.Add(metadata);
        var answer = _answers.Dequeue();
        // Failures come back as faulted tasks instead of being thrown at the call, so the caller
        // sees them only when awaiting.
        return answer is Exception failure ? Task.FromException<DictationResult>(failure) : Task.FromResult((DictationResult)answer);
    }

    public static DictationResult Result(string text, params WarningCode[] warnings)
        => new(text, text, DictationContext.ShortReply, Confidence.High, warnings.Length > 0 ? warnings : [WarningCode.None], "1.0");

    /// <summary>
    /// Only code and status matter to the tests; the message text is fixed.
    /// </summary>
    public static BackendException Error(int status, string code) => new(code, "Fehler vom Dienst", status);
}

public class DictationControllerTests
{
    private sealed class Recorder : IAudioRecorder
    {
        /// <summary>
        /// Empty accessors: subscribing is accepted but these events never fire.
        /// </summary>
        public event Action<double> Level { add { } remove { } }
        public event Action LimitReached { add { } remove { } }
        /// <summary>
        /// One second at a constant 3000, which the tests expect to go through as a valid take;
        /// byte[100] further down is the too-short case.
        /// </summary>
        public byte[] Take { get; set; } = AudioAndSessionTests.Pcm(3000);
        public bool Broken { get; set; }
        public void Start() { if (Broken) throw new AudioCaptureException("kein Gerät"); }
        /// <summary>
        /// ToArray hands out a copy, so whatever the controller does with the buffer leaves Take
        /// unchanged.
        /// </summary>
        public byte[] Stop() => Take.ToArray();
        public void Discard() { }
    }

    private sealed class Probe : ITargetProbe
    {
        public bool Fails { get; set; }
        public Task<TargetSnapshot?> CaptureAsync(TargetSnapshot? reference = null)
            => Fails ? Task.FromException<TargetSnapshot?>(new InvalidOperationException("Fokus nicht lesbar"))
                : Task.FromResult<TargetSnapshot?>(new TargetSnapshot(1, 2, 3, "notepad", false, false, false));
        public bool WindowExists(TargetSnapshot target) => true;
        public Task<bool> TryRefocusAsync(TargetSnapshot target) => Task.FromResult(true);
        public string SourceAppHint(TargetSnapshot? target) => "NOTEPAD";
    }

    private sealed class Inserter : ITextInserter
    {
        public bool Works { get; set; } = true;
        public List<string> Inserted { get; } = [];
        public Task<InsertOutcome> InsertAsync(TargetSnapshot target, string text, CancellationToken cancellationToken)
        {
            if (Works) Inserted.Add(text);
            // A failed insert records nothing, so Inserted holds only text that actually arrived.
            return Task.FromResult(new InsertOutcome(Works, Works ? InsertBlockReason.None : InsertBlockReason.InsertFailed));
        }
    }

    private readonly Recorder _recorder = new();
    private readonly Probe _probe = new();
    private readonly Inserter _inserter = new();
    private readonly FakeTimeProvider _time = new();
    private readonly List<DictationNotice> _notices = [];

    private DictationController Controller(ScriptedBackend backend, bool accountMode = false)
    {
        // Timer callbacks then run inline, as on a host without a UI context.
        SynchronizationContext.SetSynchronizationContext(null);
        var controller = new DictationController(_recorder, _probe, _inserter, () => backend,
            new DictationControllerOptions { TimeProvider = _time, AccountMode = () => accountMode });
        controller.Notice += _notices.Add;
        return controller;
    }

    private static async Task Dictate(DictationController controller)
    {
        // The first Toggle starts recording, the second stops it and starts processing; Completion
        // is awaited so the assertions see the finished run.
        controller.Toggle();
        controller.Toggle();
        await controller.Completion;
    }

    [Fact]
    public async Task RecordsProcessesAndInserts()
    {
        var backend = new ScriptedBackend(ScriptedBackend.Result("Hallo Welt."));
        var controller = Controller(backend);

        await Dictate(controller);

        Assert.Equal(["Hallo Welt."], _inserter.Inserted);
        Assert.Equal(DictationState.Idle, controller.Machine.State);
        Assert.Equal("Hallo Welt.", controller.LastDictation);
        var sent = backend.Sent.Single();
        Assert.Equal((Platform.Windows, "NOTEPAD", 1), (sent.Platform, sent.SourceAppHint, sent.SegmentCount));
    }

    [Fact]
    public async Task FailedInsertShowsTheTextInThePreview()
    {
        _inserter.Works = false;
        var controller = Controller(new ScriptedBackend(ScriptedBackend.Result("Hallo Welt.")));

        await Dictate(controller);

        Assert.Equal(DictationState.Preview, controller.Machine.State);
        Assert.Equal(("Hallo Welt.", PreviewAction.Copy, false), (controller.Preview!.Text, controller.Preview.Action, controller.Preview.CanRetry));
        controller.ClosePreview();
        Assert.Equal(DictationState.Idle, controller.Machine.State);

        // A failed focus capture counts as no target: the text still reaches the preview.
        _probe.Fails = true;
        controller = Controller(new ScriptedBackend(ScriptedBackend.Result("Ohne Ziel.")));
        await Dictate(controller);
        Assert.Equal((DictationState.Preview, "Ohne Ziel."), (controller.Machine.State, controller.Preview!.Text));
    }

    [Fact]
    public async Task BackendFailureKeepsTheRecordingForRetry()
    {
        // The first send fails with 503 and the retry succeeds; both sends must carry the same
        // client session id so the service can tell it is the same take.
        var backend = new ScriptedBackend(ScriptedBackend.Error(503, ErrorCodes.ServerOverloaded), ScriptedBackend.Result("Zweiter Versuch."));
        var controller = Controller(backend);

        await Dictate(controller);
        Assert.Equal((DictationState.Preview, true, PreviewAction.Retry), (controller.Machine.State, controller.Preview!.CanRetry, controller.Preview.Action));
        Assert.Equal(OperatingStates.Message(OperatingStates.ServerOverloaded), controller.Preview.Message);

        controller.Retry();
        await controller.Completion;

        Assert.Equal(["Zweiter Versuch."], _inserter.Inserted);
        Assert.Equal(backend.Sent[0].ClientSessionId, backend.Sent[1].ClientSessionId);
    }

    [Fact]
    public async Task RetainedRecordingExpiresAfterItsWindow()
    {
        var controller = Controller(new ScriptedBackend(ScriptedBackend.Error(503, ErrorCodes.ServerOverloaded)));
        await Dictate(controller);

        // Ten minutes with no retry: the retained recording is expected to be gone on its own,
        // with no further backend call.
        _time.Advance(TimeSpan.FromMinutes(10));

        Assert.Equal(("RECORDING_EXPIRED", false), (controller.Preview!.Code, controller.Preview.CanRetry));
    }

    [Fact]
    public async Task ControllerBranches()
    {
        // Warnings from the pipeline become notices after a successful insert.
        var controller = Controller(new ScriptedBackend(
            ScriptedBackend.Result("Eins.", WarningCode.ModelFallback),
            ScriptedBackend.Result("Zwei.", WarningCode.LowConfidence),
            ScriptedBackend.Error(402, ErrorCodes.QuotaExhausted)), accountMode: true);
        await Dictate(controller);
        await Dictate(controller);
        // The ModelFallback warning is reported as FORMAT_FALLBACK, so the notice codes are not
        // simply the enum names.
        Assert.Equal(["FORMAT_FALLBACK", "LOW_CONFIDENCE"], _notices.Select(n => n.Code));

        // Exhausted quota cannot be retried; the account is offered instead.
        await Dictate(controller);
        Assert.Equal((false, PreviewAction.ViewAccount), (controller.Preview!.CanRetry, controller.Preview.Action));
        controller.Cancel();

        // Too short a take and a failing microphone end without sending anything.
        _recorder.Take = new byte[100];
        await Dictate(controller);
        _recorder.Broken = true;
        // A broken recorder throws on Start, so one Toggle already ends the attempt and there is
        // no Completion to await.
        controller.Toggle();
        // Skip(2) jumps over the two warning notices from the start of this test.
        Assert.Equal(["TOO_SHORT", "MICROPHONE_ERROR"], _notices.Skip(2).Select(n => n.Code));
        Assert.Equal(DictationState.Idle, controller.Machine.State);
    }
}

public class PendingQueueTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own directory, and
    /// Dispose deletes it.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("pending-").FullName;
    private readonly FakeTimeProvider _time = new();

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private PendingQueue Queue(IDictationBackend? backend, bool accountMode = false)
        => new(new PendingRecordingStore(_directory, b => b, b => b), () => backend,
            new PendingQueueOptions { TimeProvider = _time, AccountMode = () => accountMode });

    private PendingCapture Capture(string id = "take1")
        => new(new DictationMetadata(id, Platform.Windows, "NOTEPAD", ModeOverride.Business, "de-AT", 1), AudioAndSessionTests.Pcm(3000), _time.GetUtcNow());

    [Fact]
    public async Task HeldRecordingIsListedAgainAfterReloadAndRetried()
    {
        // No backend, so this queue can only store; the using block disposes it before the next
        // queue opens the same directory.
        using (var first = Queue(null))
            Assert.Equal(PendingHoldResult.Stored, first.Hold(Capture()));

        var backend = new ScriptedBackend(ScriptedBackend.Result("Hallo."));
        using var second = Queue(backend);
        var completed = new List<PendingInfo>();
        second.Completed += completed.Add;
        second.Load();
        await second.Completion;

        Assert.Equal("Hallo.", second.TextOf("take1"));
        Assert.Equal(("take1", ModeOverride.Business, Platform.Windows), (backend.Sent.Single().ClientSessionId, backend.Sent[0].ModeOverride, backend.Sent[0].Platform));
        Assert.Equal("take1", completed.Single().Id);

        // A finished text survives another restart without a second send.
        using var third = Queue(new ScriptedBackend());
        third.Load();
        Assert.Equal("Hallo.", third.TextOf("take1"));
    }

    [Fact]
    public async Task RepeatedFailuresPauseAndSignInParks()
    {
        // Three 503s, then a 401, then success; the time steps of 15 s and 1 min let the retry
        // timers fire, and after the third failure the take is expected to pause with 3 attempts.
        var backend = new ScriptedBackend(
            ScriptedBackend.Error(503, ErrorCodes.InternalError), ScriptedBackend.Error(503, ErrorCodes.InternalError),
            ScriptedBackend.Error(503, ErrorCodes.InternalError),
            ScriptedBackend.Error(401, ErrorCodes.Unauthorized), ScriptedBackend.Result("Endlich."));
        using var queue = Queue(backend, accountMode: true);
        queue.Hold(Capture());
        queue.Release("take1");
        await queue.Completion;
        _time.Advance(TimeSpan.FromSeconds(15));
        await queue.Completion;
        _time.Advance(TimeSpan.FromMinutes(1));
        await queue.Completion;
        Assert.Equal((PendingState.Paused, 3), (queue.Snapshot().Single().State, queue.Snapshot()[0].Attempts));

        // RetryNow overrides the pause; the following 401 parks the take until SignedIn resumes it
        // and the scripted success arrives.
        queue.RetryNow("take1");
        await queue.Completion;
        Assert.Equal(PendingState.NeedsSignIn, queue.Snapshot().Single().State);

        queue.SignedIn();
        await queue.Completion;
        Assert.Equal("Endlich.", queue.TextOf("take1"));
    }

    [Fact]
    public async Task QuotaDropsAndPartialWritesAreNotListed()
    {
        using var queue = Queue(new ScriptedBackend(ScriptedBackend.Error(402, ErrorCodes.QuotaExhausted)), accountMode: true);
        var dropped = new List<PendingDropReason>();
        queue.Dropped += (_, reason) => dropped.Add(reason);
        queue.Hold(Capture());
        queue.Release("take1");
        await queue.Completion;
        // Exhausted quota drops the take for good and leaves no file behind.
        Assert.Equal([PendingDropReason.QuotaUsedUp], dropped);
        Assert.Empty(Directory.GetFiles(_directory));

        // A separate store on the same directory shows what the queue actually wrote.
        var store = new PendingRecordingStore(_directory, b => b, b => b);
        queue.Hold(Capture("take2"));
        Assert.Single(store.List());
        // Deleting take2.pcm leaves an incomplete take, which List is expected to skip.
        File.Delete(Path.Combine(_directory, "take2.pcm"));
        Assert.Empty(store.List());
    }
}
