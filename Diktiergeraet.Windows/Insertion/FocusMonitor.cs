using System.Runtime.InteropServices;
using System.Windows.Automation;
using Diktiergeraet.Core.Session;

namespace Diktiergeraet.Windows.Insertion;

/// <summary>
/// Watches keyboard focus — event-driven rather than polled, so no process
/// sees a sustained Accessibility client (ADR-011 rule 8: nothing is claimed
/// at launch or by a running poller; §40.3: no periodic background calls
/// while disabled).
///
/// UIA raises <c>FocusChanged</c> for everything and its ordering around
/// popouts and modals is not guaranteed (Microsoft: "A Control is not
/// guaranteed to be notified if something has interceded"), so every event
/// re-reads the focused element rather than trusting the event payload, and
/// a slow poll backs the events up: <c>RefreshAsync</c> always converges
/// regardless of event delivery.
///
/// Probing waits out unstable focus: when an application raises a focus event
/// with nothing focused it is usually transitioning, and UI Automation may
/// report the element as "Uncertain" — prepopulated and cached data can be
/// stale for a transitioning element. Such a reading is re-probed shortly
/// rather than believed, so the claim is not tied to where the transition
/// started.
///
/// Everything is read-only. <c>RefreshAsync</c> runs the probe on a thread
/// pool thread and may be called mid-dictation.
/// </summary>
internal sealed class FocusMonitor : IDisposable
{
	private readonly Func<ProbeOptions> _options;
	/// <summary>
	/// Longer than a full settled probe's recheck waits, so a normal probe finishes before
	/// RefreshAsync gives up.
	/// </summary>
	private static readonly TimeSpan RefreshTimeout = TimeSpan.FromMilliseconds(2500);
	private const int PollMilliseconds = 2000;
	private const int Rechecks = 2;
	private const int RecheckMilliseconds = 300;

	private readonly object _gate;
	private readonly AutoResetEvent _signal;
	private Thread? _thread;
	private CancellationTokenSource? _stop;
	private volatile FocusTargetKind _current;
	private volatile FocusTargetKind _lastExternal;
	private volatile string _diagnosis;
	private volatile string _lastUnrecognizedApp;

	/// <param name="options">
	/// The configured probe options, read afresh on every probe so a policy
	/// edit takes effect without restarting the monitor.
	/// </param>
	public FocusMonitor(Func<ProbeOptions>? options = null)
	{
		// Without a source, every probe uses the defaults: terminals off and no named
		// applications.
		_options = options ?? (static () => ProbeOptions.Default);
		_gate = new object();
		_signal = new AutoResetEvent(false);
		_diagnosis = "";
		_lastUnrecognizedApp = "";
	}

	/// <summary>
	/// Raised on the monitor thread when the classification changes. The
	/// handler decides what a change means for an armed session (ADR-011
	/// rule 7) and must not block.
	/// </summary>
	public event Action? Changed;

	/// <summary>
	/// The application the focused element claims to be, when it could not be
	/// recognized as text input — so a refusal can name it (§40.8, §44
	/// unsupported API behaviour).
	/// </summary>
	public string LastUnrecognizedApp => _lastUnrecognizedApp;

	/// <summary>What the keyboard focus is on as of the last probe.</summary>
	public FocusTargetKind Current => _current;

	/// <summary>
	/// The most recent focus that left Diktiergeraet — the thing a dictation
	/// has been written into, and what its press captured (ADR-053).
	/// </summary>
	public FocusTargetKind LastExternal => _lastExternal;

	/// <summary>
	/// What the last probe decided and why (§47) — including a failed read,
	/// which never arrives as an exception.
	/// </summary>
	public string Diagnosis => _diagnosis;

	/// <summary>
	/// Starts the monitoring thread. Idempotent. Registration happens on the
	/// monitor thread, so nothing here can throw across callers.
	/// </summary>
	public void Start()
	{
		CancellationTokenSource stop;
		lock (_gate)
		{
			// A second Start while running is a no-op; after Stop a new thread and token are
			// created.
			if (_thread is not null) return;
			stop = new CancellationTokenSource();
			var thread = new Thread(() => Run(stop.Token)) { IsBackground = true, Name = "Diktiergeraet.Fokus" };
			// UI Automation event handlers are registered from an MTA thread, keeping focus
			// callbacks off any UI thread.
			thread.SetApartmentState(ApartmentState.MTA);
			_stop = stop;
			_thread = thread;
			thread.Start();
		}
	}

	/// <summary>Stops monitoring and unregisters. Idempotent.</summary>
	public void Stop()
	{
		Thread? thread;
		CancellationTokenSource? stop;
		lock (_gate)
		{
			thread = _thread;
			stop = _stop;
			_thread = null;
			_stop = null;
		}
		if (thread is null || stop is null) return;
		stop.Cancel();
		// The token source is disposed only after the thread has exited; on a join timeout the
		// thread may still be reading its token.
		if (thread.Join(TimeSpan.FromSeconds(2))) stop.Dispose();
		// Reset after stopping so a stopped monitor claims no target; a probe still in flight from
		// RefreshAsync can overwrite this.
		_current = FocusTargetKind.NotWritable;
		_lastExternal = FocusTargetKind.NotWritable;
	}

	/// <summary>
	/// Nudges the monitor to re-probe without waiting for the next event or
	/// poll. Never blocks; a nudge on a stopped monitor is dropped.
	/// </summary>
	public void Poke()
	{
		try
		{
			_signal.Set();
		}
		catch (ObjectDisposedException)
		{
		}
	}

	/// <summary>
	/// Probes on a thread pool thread, so a dictation never waits on the
	/// monitor thread and the monitor thread never runs framework work (ADR-005).
	/// Returns what the focus is now — or <c>null</c> when the probe could not
	/// finish in time, so the caller claims nothing rather than guessing
	/// (ADR-011 rule 8).
	/// </summary>
	public async Task<FocusTargetKind?> RefreshAsync()
	{
		var probe = Task.Run(() => ProbeSettled(CancellationToken.None));
		// The probe is not cancelled on timeout: it keeps running on the pool thread and may still
		// update Current, LastExternal and raise Changed after null is returned.
		if (await Task.WhenAny(probe, Task.Delay(RefreshTimeout)) == probe) return await probe;
		return null;
	}

	private void Run(CancellationToken stop)
	{
		// The handler only signals; all reading happens on the monitor thread's loop.
		AutomationFocusChangedEventHandler handler = (_, _) => Poke();
		var registered = false;
		try
		{
			Automation.AddAutomationFocusChangedEventHandler(handler);
			registered = true;
		}
		catch (Exception ex) when (ex is COMException or InvalidOperationException or ElementNotAvailableException
			or TimeoutException)
		{
			// No event subscription: the poll below still converges.
		}

		try
		{
			// One probe before waiting, so Current is filled without needing a focus event.
			ProbeSettled(stop);
			var handles = new WaitHandle[] { _signal, stop.WaitHandle };
			while (!stop.IsCancellationRequested)
			{
				// Signalled many times a second during a focus storm; one probe
				// per storm is all that happens, because each probe re-reads the
				// current focus rather than responding to the event.
				var index = WaitHandle.WaitAny(handles, PollMilliseconds);
				// Cancellation also wakes WaitAny, so this exits without an extra probe.
				if (stop.IsCancellationRequested) break;
				// A timeout is the slow poll: one plain probe without rechecks, so an idle monitor
				// costs a single read every two seconds.
				if (index == WaitHandle.WaitTimeout) Probe();
				else ProbeSettled(stop);
			}
		}
		finally
		{
			if (registered)
			{
				try
				{
					Automation.RemoveAutomationFocusChangedEventHandler(handler);
				}
				catch (Exception ex) when (ex is COMException or InvalidOperationException or ElementNotAvailableException
					or TimeoutException)
				{
				}
			}
		}
	}

	/// <summary>
	/// Probes, and re-probes when an external focused element is not
	/// recognized as a suitable text field — an application that raises focus
	/// events with nothing focused is usually transitioning, and UIA may report
	/// the state as uncertain, drawn from cache rather than the live element
	/// (§37: prepopulated and cache-request data can be stale for transitioning
	/// elements).
	/// </summary>
	private FocusTargetKind ProbeSettled(CancellationToken stop)
	{
		var (kind, external) = Probe();
		// At most 1 + Rechecks probes: with 2 rechecks of 300 ms, a settle waits up to about 600
		// ms before accepting an unsuitable external reading.
		for (var attempt = 0; attempt < Rechecks && external && kind == FocusTargetKind.NotWritable; attempt++)
		{
			// Stopping cuts the wait short, so Stop's two-second join is not held up by rechecks.
			if (stop.WaitHandle.WaitOne(RecheckMilliseconds)) break;
			(kind, external) = Probe();
		}
		return kind;
	}

	private (FocusTargetKind Kind, bool External) Probe()
	{
		var result = TargetProbe.ProbeFocus(_options());
		var kind = result.Traits.Classify();
		// Only a window that is neither a shell nor ours is a target, so only
		// it can claim to be an unrecognized application (§40.8).
		var external = result.Window != 0 && !result.IsShell && !result.Traits.IsOwnWindow;
		_diagnosis = result.Diagnosis;
		// Uncertain, read-only, disabled or unnamed readings are not blamed on the application, so
		// a refusal names only one that was live and still rejected.
		if (external && kind == FocusTargetKind.NotWritable && !result.Traits.AcceptsText
			&& !result.Traits.IsUncertain && !result.Traits.IsReadOnly
			&& result.Traits.IsEnabled && result.ProcessName.Length > 0)
		{
			_lastUnrecognizedApp = result.ProcessName;
		}
		bool changed;
		lock (_gate)
		{
			changed = kind != _current;
			_current = kind;
			if (external)
			{
				// LastExternal only moves on external focus, so switching to Diktiergeraet or the
				// shell keeps the captured target; a change to either field raises Changed once.
				changed |= kind != _lastExternal;
				_lastExternal = kind;
			}
		}
		// Raised outside the lock so a handler reading the properties cannot deadlock against a
		// probe.
		if (changed) Changed?.Invoke();
		return (kind, external);
	}

	public void Dispose()
	{
		Stop();
		// The event is never disposed, so a Poke that races with Stop stays
		// harmless (ADR-005).
		GC.KeepAlive(_signal);
	}
}
