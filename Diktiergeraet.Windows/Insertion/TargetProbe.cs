/*
 * Works out what kind of field has keyboard focus in the foreground window, and records it as a
 * snapshot or a set of traits. Foreground reads the foreground window, its focus and caret windows
 * and its owner process through Win32, and windows of this process get an own-window result
 * without further checks. For other processes, InspectOnce asks UI Automation about the focused
 * element, Inspect repeats that until it settles, and Evaluate merges the finding with Win32 style
 * bits and the configured options. CaptureAsync runs this on the thread pool under an overall
 * timeout and falls back to a Win32-only result marked uncertain, while ProbeFocus makes one
 * synchronous pass. ActivateAsync and TryRefocusAsync bring a captured window back to the
 * foreground.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using Diktiergeraet.Core.Client;
using Diktiergeraet.Core.Session;
using Diktiergeraet.Windows.Native;

namespace Diktiergeraet.Windows.Insertion;

/// <summary>
/// Feststellung und Zuordnung des Ziels. Sonderfälle entstehen hier aus den
/// UIA- und Win32-Antworten des Feldes, nicht aus einer Namensliste. Jeder
/// Nachweis begrenzt sich selbst; im Zweifel lautet das Ergebnis NICHT PRÜFBAR.
/// </summary>
internal sealed class TargetProbe : ITargetProbe
{
    /// <summary>Antwort einer Fensternachricht innerhalb von 200 ms oder fehlt.</summary>
    const uint MessageTimeoutMs = 200;

    /// <summary>Wartefrist je Nachweis, bis ein Textfeld erscheint.</summary>
    const int SettleBudgetMs = 900;

    /// <summary>
    /// Gesamtgrenze EINES Probes: antwortet das Ziel nicht rechtzeitig, wird der
    /// Lauf aufgegeben. Deutlich oberhalb von SettleBudgetMs (900 ms), damit
    /// echtes Warten nicht als Zeitüberschreitung gilt.
    /// </summary>
    static readonly TimeSpan InspectionTimeout = TimeSpan.FromMilliseconds(2000);
    /// <summary>
    /// Called again on every capture rather than read once, so option changes apply to the next
    /// capture without rebuilding the probe.
    /// </summary>
    readonly Func<ProbeOptions> _options;

    public TargetProbe(Func<ProbeOptions>? options = null) =>
        _options = options ?? (() => ProbeOptions.Default);

    /// <summary>
    /// UIA-Grundlauf vorab: der erste UIA-Zugriff eines Prozesses ist langsam
    /// und fiele sonst in die erste reale Feststellung.
    /// </summary>
    public static void WarmUp()
    {
        // Fire-and-forget: the caller does not wait, and COM or invalid-operation failures are
        // swallowed so a failed warm-up has no effect on later probes.
        _ = Task.Run(() =>
        {
            try { _ = AutomationElement.RootElement; }
            catch (Exception ex) when (ex is COMException or InvalidOperationException) { }
        });
    }

    /// <summary>
    /// Zielkopie festhalten. Das eigene Fenster gilt als Eigenfenster; fremde
    /// Ziele prüft ein zeitlich begrenzter UIA-Lauf.
    /// </summary>
    public Task<TargetSnapshot?> CaptureAsync(TargetSnapshot? reference = null)
    {
        // A zero window means there is no foreground window, so the capture yields null instead of
        // a snapshot.
        var (window, focus, caret, processId) = Foreground();
        if (window == 0)
            return Task.FromResult<TargetSnapshot?>(null);

        if (processId == Environment.ProcessId)
            return Task.FromResult<TargetSnapshot?>(
                new TargetSnapshot(window, focus, processId, "", false, false, true, "", false, false, "", true, false));

        // Passes the reference snapshot's UIA runtime id so that Inspect can stop waiting early
        // when focus is back on that same element.
        return InspectAsync(
            window, focus, caret, processId,
            reference?.FocusElementId ?? "",
            _options());
    }

    /// <summary>
    /// Vorderfenster, Fokusfenster, Fokuszeiger und Besitzerprozess des Vorderfensters.
    /// </summary>
    static (nint Window, nint Focus, nint Caret, uint ProcessId) Foreground()
    {
        var window = NativeMethods.GetForegroundWindow();
        if (window == 0)
            return (0, 0, 0, 0);

        // The thread id is needed because focus and caret handles belong to the GUI thread that
        // owns the foreground window, not to this process.
        var threadId = NativeMethods.GetWindowThreadProcessId(window, out var processId);
        // GetGUIThreadInfo requires cbSize to be set to the structure size before the call.
        var gui = new NativeMethods.GUITHREADINFO { cbSize = Marshal.SizeOf<NativeMethods.GUITHREADINFO>() };
        // If the thread info cannot be read, window and process are still returned but focus and
        // caret are zero, which later makes the Win32 checks report nothing.
        if (!NativeMethods.GetGUIThreadInfo(threadId, ref gui))
            return (window, 0, 0, processId);

        return (window, gui.hwndFocus, gui.hwndCaret, processId);
    }

    /// <summary>
    /// Einmalige Prüfung des aktuellen Fokus ohne Wartefrist.
    /// </summary>
    public static FocusProbeResult ProbeFocus(ProbeOptions? options = null)
    {
        var (window, focus, caret, processId) = Foreground();
        if (window == 0)
            return new FocusProbeResult(
                0, false, new FocusTraits(false, true, false, false, true, false, false, false, false, false, false, false), "", "", "");

        if (processId == Environment.ProcessId)
            return new FocusProbeResult(
                window, false,
                new FocusTraits(true, false, false, false, true, false, false, false, false, false, false, false), "", "", "");

        // Unlike CaptureAsync, this path takes a single UIA reading with no settle loop and no
        // timeout wrapper.
        var shellWindow = ForegroundTracker.IsShellWindow(window);
        var observation = InspectOnce(focus);
        var traits = Evaluate(focus, caret, processId, observation, options ?? ProbeOptions.Default, out var processName);
        // The class name is read from the focus window; with no focus window it stays empty.
        var windowClass = focus == 0 ? "" : NativeMethods.GetWindowClass(focus);
        return new FocusProbeResult(window, shellWindow, traits, observation.Kind, windowClass, processName);
    }

    /// <summary>
    /// Gemeinsame Wertung aus UIA-Befund und Win32-Feld.
    /// </summary>
    static FocusTraits Evaluate(nint focus, nint caret, uint processId, FieldInfo field, ProbeOptions options, out string processName)
    {
        // An uncertain UIA result carries process id 0, so the name then falls back to the
        // foreground window's process.
        var target = field.ProcessId != 0 ? field.ProcessId : processId;
        processName = ProcessName(target);
        // Passwort: UIA-Feld-Flag oder Win32-Stil
        var window = InspectEditWindow(focus);
        return new FocusTraits(
            false,
            field.IsUncertain,
            field.IsPassword || window.IsPassword,
            field.IsTextInput,
            field.IsEnabled,
            field.IsReadOnly || window.IsReadOnly,
            window.IsEditLike,
            HasCaretIn(focus, caret),
            SourceAppHints.IsTerminal(processName),
            options.AllowTerminal,
            CompatibleApps.Contains(options.CompatibleApps, processName),
            FocusTraits.IsNonTextControlType(field.ControlType));
    }

    static async Task<TargetSnapshot?> InspectAsync(
        nint window, nint focus, nint caret, uint processId, string referenceId, ProbeOptions options)
    {
        // UIA calls can block on an unresponsive target, so inspection runs on a pool thread where
        // the timeout below can race it.
        var inspection = Task.Run(() =>
        {
            var field = Inspect(focus, referenceId);
            var fieldTraits = Evaluate(focus, caret, processId, field, options, out var fieldProcessName);
            return (Field: field, Traits: fieldTraits, ProcessName: fieldProcessName);
        });

        // If the 2000 ms delay wins, the inspection is not cancelled; it runs on in the background
        // and its result is dropped.
        if (await Task.WhenAny(inspection, Task.Delay(InspectionTimeout)) != inspection)
        {
            // Ziel antwortet nicht: Ergebnis ohne UIA, als unsicher markiert
            var timedOutProcessName = ProcessName(processId);
            // Without UIA only the Win32 password style and the terminal hint are available;
            // element id and kind stay empty and the uncertain flag is set.
            return new TargetSnapshot(
                window,
                focus,
                processId,
                timedOutProcessName,
                HasPasswordStyle(focus),
                false,
                false,
                "",
                true,
                SourceAppHints.IsTerminal(timedOutProcessName),
                "",
                false,
                false);
        }

        var (probed, traits, processName) = await inspection;
        // The process id reported by UIA takes precedence over the foreground window's owner,
        // because the focused element may live in a different process.
        return new TargetSnapshot(
            window,
            focus,
            probed.ProcessId != 0 ? probed.ProcessId : processId,
            processName,
            traits.IsPassword,
            probed.HasSelection,
            false,
            probed.ElementId,
            probed.IsUncertain,
            traits.IsTerminal,
            probed.Kind,
            traits.IsEnabled && traits.AcceptsText,
            traits.IsReadOnly);
    }

    /// <summary>
    /// Begrenzte Nachweisfrist (bis 900 ms). Ein Textfeld oder das Element des
    /// Vergleichsschnappschusses beendet die Frist sofort.
    /// </summary>
    static FieldInfo Inspect(nint focus, string referenceId)
    {
        // With 150 ms sleeps and a 900 ms budget, a quickly answering target is read about seven
        // times before the last reading is returned regardless of its content.
        var deadline = Stopwatch.StartNew();
        while (true)
        {
            var current = InspectOnce(focus);
            // An empty reference id never matches, so without a reference only a text field or the
            // deadline ends the loop.
            var matchesReference = referenceId.Length > 0 && current.ElementId == referenceId;
            if (current.IsTextInput || matchesReference || deadline.ElapsedMilliseconds >= SettleBudgetMs)
                return current;
            Thread.Sleep(150);
        }
    }

    /// <summary>
    /// Der UIA-Nachweis für das fokussierte Feld. Jeder UIA-Fehler ergibt NICHT PRÜFBAR.
    /// </summary>
    static FieldInfo InspectOnce(nint focus)
    {
        try
        {
            // Takes the desktop-wide focused element; the focus handle is used only for the Win32
            // selection fallback.
            var element = AutomationElement.FocusedElement;
            if (element is null)
                return FieldInfo.Uncertain;

            var current = element.Current;
            // A null from HasUiaSelection (no TextPattern or no selection support) falls through
            // to the EM_GETSEL check on the Win32 window.
            var hasSelection = HasUiaSelection(element, out var hasTextPattern) ?? HasWin32Selection(focus);
            var valueObject = element.TryGetCurrentPattern(ValuePattern.Pattern, out var valuePattern)
                ? (ValuePattern)valuePattern
                : null;
            // Edit and Document control types count as text controls even without a TextPattern.
            var isTextControl = hasTextPattern
                || current.ControlType == ControlType.Edit
                || current.ControlType == ControlType.Document;
            // Ein beschreibbares ValuePattern zählt ebenfalls als Texteingabe
            var isTextInput = isTextControl
                || (valueObject is not null && !valueObject.Current.IsReadOnly);
            // Read-only state is only evaluated for text controls; a control counted as text input
            // solely through a writable ValuePattern reports false here.
            var isReadOnly = isTextControl && IsReadOnly(element, hasTextPattern, valueObject);

            // The runtime id array is joined with dots, for example [42, 1234, 5] becomes
            // "42.1234.5"; a missing id gives an empty string.
            var runtimeId = string.Join('.', element.GetRuntimeId() ?? []);
            // For example "ControlType.Edit" becomes "Edit", and Kind then reads "Edit/" followed
            // by the UIA class name.
            var controlTypeName = current.ControlType.ProgrammaticName.Replace("ControlType.", "", StringComparison.Ordinal);
            return new FieldInfo(
                current.IsPassword,
                hasSelection,
                runtimeId,
                (uint)current.ProcessId,
                IsUncertain: false,
                Kind: $"{controlTypeName}/{current.ClassName}",
                isTextInput,
                current.IsEnabled,
                isReadOnly,
                controlTypeName);
        }
        catch (Exception ex) when (ex is ElementNotAvailableException
            or COMException or InvalidOperationException or TimeoutException)
        {
            // Every listed UIA or COM failure, including a focused element that vanishes mid-read,
            // collapses to the shared Uncertain instance.
            return FieldInfo.Uncertain;
        }
    }

    /// <summary>
    /// UIA-Selektionsnachweis. Ergebnis ist NULL, wenn das TextPattern fehlt
    /// oder keine Selektion unterstützt.
    /// </summary>
    static bool? HasUiaSelection(
        AutomationElement element,
        out bool hasTextPattern)
    {
        // The out flag is set before any early return, so the caller always learns whether a
        // TextPattern exists even when the result is null.
        hasTextPattern = element.TryGetCurrentPattern(TextPattern.Pattern, out var obj);
        if (!hasTextPattern)
            return null;

        var pattern = (TextPattern)obj;
        if (pattern.SupportedTextSelection == SupportedTextSelection.None)
            return null;

        // A range whose start and end endpoints compare equal is just a caret; any range with
        // differing endpoints means real selected text.
        foreach (var range in pattern.GetSelection())
        {
            if (range.CompareEndpoints(TextPatternRangeEndpoint.Start, range, TextPatternRangeEndpoint.End) != 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Schreibschutz aus ValuePattern und dem Textattribut der Selektion.
    /// </summary>
    static bool IsReadOnly(
        AutomationElement element,
        bool hasTextPattern,
        ValuePattern? value)
    {
        // Null when there is no ValuePattern, which does not count as read-only.
        var valueReadOnly = value?.Current.IsReadOnly;

        bool? textReadOnly = null;
        if (hasTextPattern)
        {
            if (element.TryGetCurrentPattern(TextPattern.Pattern, out var textObject))
            {
                var text = (TextPattern)textObject;
                if (text.SupportedTextSelection != SupportedTextSelection.None)
                {
                    var selections = text.GetSelection();
                    if (selections.Length > 0)
                    {
                        // Only the first selection range is checked; an attribute value that is
                        // not a bool (such as a mixed or unsupported marker) leaves the text state
                        // unknown.
                        var attribute = selections[0].GetAttributeValue(TextPattern.IsReadOnlyAttribute);
                        if (attribute is bool flag)
                            textReadOnly = flag;
                    }
                }
            }
        }

        // Either source reporting true makes the field read-only; unknown values never do.
        return valueReadOnly == true || textReadOnly == true;
    }

    /// <summary>
    /// Win32-Selektionsnachweis für Edit- und RichEdit-Felder.
    /// </summary>
    static bool HasWin32Selection(nint focus)
    {
        // EM_GETSEL packs the start position in the low word and the end in the high word, so
        // 0x00070003 means start 3, end 7, hence a selection; an unanswered message counts as
        // none.
        if (focus == 0 || !HasEditLineage(focus))
            return false;

        // Start im unteren, Ende im oberen Wort
        return Ask(focus, NativeMethods.EM_GETSEL, out var selection)
            && (selection & 0xFFFF) != ((selection >> 16) & 0xFFFF);
    }

    /// <summary>
    /// Win32-Natur des Fokusfensters: Edit-artig, Passwort, Schreibschutz.
    /// </summary>
    static EditWindowInfo InspectEditWindow(nint focus)
    {
        // WM_GETDLGCODE with the DLGC_HASSETSEL bit lets a non-Edit class declare that it supports
        // selection setting, which is treated as edit-like.
        const int WmGetDlgCode = 0x87;
        const long DlgcHasSetSel = 0x08;
        const int GwlStyle = -16;
        const long EsPassword = 0x20;
        const long EsReadOnly = 0x800;

        // Without a focus window the default value reports not edit-like, no password and not
        // read-only.
        if (focus == 0)
            return default;

        // Fremde Klassen zählen als Edit-artig, wenn sie eine Selektion setzen lassen
        if (!HasEditLineage(focus))
        {
            var answered = Ask(focus, WmGetDlgCode, out var dialogCode);
            return new EditWindowInfo(
                answered
                    && (dialogCode & DlgcHasSetSel) != 0,
                false,
                false);
        }

        // ES_PASSWORD (0x20) and ES_READONLY (0x800) are read from the window style; a nonzero
        // password character from EM_GETPASSWORDCHAR also counts as password.
        var style = NativeMethods.GetWindowLongPtr(focus, GwlStyle);
        var isPassword = (style & EsPassword) != 0
            || (Ask(focus, NativeMethods.EM_GETPASSWORDCHAR, out var passwordChar)
            && passwordChar != 0);
        return new EditWindowInfo(
            true,
            isPassword,
            (style & EsReadOnly) != 0);
    }

    /// <summary>
    /// Passwortstil des Edit-Feldes ohne UIA.
    /// </summary>
    static bool HasPasswordStyle(nint focus)
    {
        const int GwlStyle = -16;
        const long EsPassword = 0x20;

        // Uses only the style bit and no window message, so it returns quickly even when the
        // target has not answered UIA in time.
        return focus != 0
            && HasEditLineage(focus)
            && ((NativeMethods.GetWindowLongPtr(focus, GwlStyle) & EsPassword) != 0);
    }

    /// <summary>
    /// Edit- oder RichEdit-Klasse, auch als Basisklasse eines Unterklassenfensters.
    /// </summary>
    static bool HasEditLineage(nint focus) =>
        IsEditClass(NativeMethods.GetWindowClass(focus))
        || IsEditClass(NativeMethods.GetRealWindowClass(focus));

    /// <summary>
    /// "Edit" must match exactly while any class starting with "RichEdit" matches, both ignoring
    /// case, so names such as "RICHEDIT50W" qualify.
    /// </summary>
    static bool IsEditClass(string className) =>
        className.Equals("Edit", StringComparison.OrdinalIgnoreCase)
        || className.StartsWith("RichEdit", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Der Schreibzeiger liegt im Fokusfenster, seinem Kind oder seinem Elternfenster.
    /// </summary>
    static bool HasCaretIn(nint focus, nint caret) =>
        focus != 0
        && caret != 0
        && (caret == focus || NativeMethods.IsChild(focus, caret) || NativeMethods.IsChild(caret, focus));

    /// <summary>
    /// Fensternachricht mit Zeitgrenze; ein hängendes Ziel gilt als nicht beantwortet.
    /// </summary>
    static bool Ask(nint window, int message, out nint result)
    {
        // SMTO_ABORTIFHUNG makes the call return at once for a hung target; a zero return, from
        // hang or timeout, is reported as not answered.
        const uint SmtoAbortIfHung = 0x2;
        return NativeMethods.SendMessageTimeout(window, message, 0, 0, SmtoAbortIfHung, MessageTimeoutMs, out result) != 0;
    }

    static string ProcessName(uint processId)
    {
        try
        {
            // An exited process or a denied lookup yields an empty name instead of an exception.
            using var process = Process.GetProcessById((int)processId);
            return process.ProcessName;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return "";
        }
    }

    public bool WindowExists(TargetSnapshot target) =>
        NativeMethods.IsWindow(target.WindowHandle);

    public async Task<bool> TryRefocusAsync(TargetSnapshot target)
    {
        // A window that no longer exists or does not reach the foreground within the wait makes
        // the refocus fail.
        if (!await ActivateAsync(target.WindowHandle))
            return false;

        // After activation succeeds, a further 150 ms pause passes before true is returned.
        await Task.Delay(150);
        return true;
    }

    /// <summary>
    /// Holt das Fenster nach vorn und wartet bis zu 500 ms darauf, dass es
    /// Vorderfenster wird.
    /// </summary>
    public static async Task<bool> ActivateAsync(nint window)
    {
        const int SwRestore = 9;

        if (!NativeMethods.IsWindow(window))
            return false;

        // A minimised window is restored first, because activating it while iconic would leave it
        // invisible.
        if (NativeMethods.IsIconic(window))
            NativeMethods.ShowWindow(window, SwRestore);

        var foreground = NativeMethods.GetForegroundWindow();
        if (foreground != window)
        {
            var currentThread = NativeMethods.GetCurrentThreadId();
            var foregroundThread = foreground == 0 ? 0u : NativeMethods.GetWindowThreadProcessId(foreground, out _);
            // Attaching this thread's input to the current foreground thread is a known Win32 way
            // to let SetForegroundWindow succeed; no attach happens when there is no foreground
            // thread or it is this thread.
            var attached = foregroundThread != 0
                && foregroundThread != currentThread
                && NativeMethods.AttachThreadInput(currentThread, foregroundThread, true);
            try
            {
                NativeMethods.BringWindowToTop(window);
                NativeMethods.SetForegroundWindow(window);
            }
            finally
            {
                // Detaching in finally ensures the input queues never stay joined, even if a call
                // above throws.
                if (attached)
                    NativeMethods.AttachThreadInput(currentThread, foregroundThread, false);
            }
        }

        // Polls 25 times at 20 ms, so the window has about 500 ms to become the foreground window.
        for (var i = 0; i < 25; i++)
        {
            if (NativeMethods.GetForegroundWindow() == window)
                return true;
            await Task.Delay(20);
        }

        return false;
    }

    public string SourceAppHint(TargetSnapshot? target)
    {
        // Null, invalid or own-window targets all give "UNKNOWN" without reading a window title.
        if (target is null || !target.IsValid || target.IsOwnWindow)
            return "UNKNOWN";

        return SourceAppHints.From(target.ProcessName, NativeMethods.GetWindowTitle(target.WindowHandle));
    }

    /// <summary>
    /// Result of one UIA reading; the defaults apply to Uncertain, which is enabled but not text
    /// input, not read-only and has no kind.
    /// </summary>
    sealed record FieldInfo(
        bool IsPassword,
        bool HasSelection,
        string ElementId,
        uint ProcessId,
        bool IsUncertain,
        string Kind = "",
        bool IsTextInput = false,
        bool IsEnabled = true,
        bool IsReadOnly = false,
        string ControlType = "")
    {
        /// <summary>
        /// Shared instance for every failed or unavailable UIA reading: uncertain, process id 0 and
        /// an empty element id.
        /// </summary>
        public static readonly FieldInfo Uncertain = new(false, false, "", 0, true);
    }

    /// <summary>
    /// Win32 view of the focus window; the default value means not edit-like, no password and not
    /// read-only.
    /// </summary>
    readonly record struct EditWindowInfo(bool IsEditLike, bool IsPassword, bool IsReadOnly);
}
