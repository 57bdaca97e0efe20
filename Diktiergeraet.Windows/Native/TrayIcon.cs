/*
 * Shows the program's notification-area icon and its context menu. The menu only raises events;
 * the owner acts on them and pushes the new situation back through Update, SetPending and
 * SetLastDictation, which change texts, checks and which items can be clicked. Pending recordings
 * are rebuilt as a whole submenu on every SetPending call, each row carrying its own id into its
 * actions. Icons are drawn once per state colour and cached until Dispose.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Diktiergeraet.Core.Client;
using Diktiergeraet.Core.Session;

namespace Diktiergeraet.Windows.Native;

/// <summary>
/// The symbol in the notification area with the program's menu: switching on and off,
/// dictating, the last dictation, the pending recordings, the account, the settings and exit.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon = new();
    private readonly ContextMenuStrip _menu = new();
    private readonly ToolStripMenuItem _enabled = new("Eingeschaltet");
    private readonly ToolStripMenuItem _dictate = new("Diktieren");
    private readonly ToolStripMenuItem _cancel = new("Abbrechen");
    private readonly ToolStripMenuItem _last = new("Letztes Diktat");
    private readonly ToolStripMenuItem _pending = new("Ausstehende Aufnahmen");
    /// <summary>
    /// Keyed by colour, so states that share a colour share one Icon object.
    /// </summary>
    private readonly Dictionary<Color, Icon> _icons = [];

    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint icon);

    public TrayIcon()
    {
        // With no subscriber a click does nothing, as every event is raised with ?.Invoke.
        _enabled.Click += (_, _) => EnabledToggleRequested?.Invoke();
        _dictate.Click += (_, _) => DictateRequested?.Invoke();
        _cancel.Click += (_, _) => CancelRequested?.Invoke();
        // The three actions on the last dictation are switched on and off together through
        // _last.Enabled.
        _last.DropDownItems.Add(Item("Erneut einfügen", () => ReinsertLastRequested?.Invoke()));
        _last.DropDownItems.Add(Item("Kopieren", () => CopyLastRequested?.Invoke()));
        _last.DropDownItems.Add(Item("Verwerfen", () => DiscardLastRequested?.Invoke()));
        _menu.Items.AddRange(new ToolStripItem[]
        {
            _enabled, _dictate, _cancel, new ToolStripSeparator(),
            _last, _pending, new ToolStripSeparator(),
            Item("Konto / Minuten", () => AccountRequested?.Invoke()),
            Item("Einstellungen", () => SettingsRequested?.Invoke()),
            Item("Über das Diktiergerät", () => AboutRequested?.Invoke()),
            new ToolStripSeparator(),
            Item("Beenden", () => ExitRequested?.Invoke()),
        });
        // Starts with no last dictation and no pending recordings, so both submenus are disabled
        // until the owner reports otherwise.
        SetLastDictation(false);
        SetPending([]);
        _icon.ContextMenuStrip = _menu;
        _icon.Icon = IconFor(QuickAccessState.Aus);
        _icon.Text = "Diktiergerät";
        // Made visible only after menu, icon and tooltip are set, so the symbol never appears
        // without them.
        _icon.Visible = true;
    }

    public event Action? EnabledToggleRequested;
    public event Action? DictateRequested;
    public event Action? CancelRequested;
    public event Action? ReinsertLastRequested;
    public event Action? CopyLastRequested;
    public event Action? DiscardLastRequested;
    public event Action? PendingDeleteAllRequested;
    public event Action? AboutRequested;
    public event Action? AccountRequested;
    public event Action? SettingsRequested;
    public event Action? ExitRequested;
    public event Action<string>? PendingInsertRequested;
    public event Action<string>? PendingCopyRequested;
    public event Action<string>? PendingRetryRequested;
    public event Action<string>? PendingDeleteRequested;

    /// <summary>The same menu, opened where the mouse is; the floating icon's right-click uses it.</summary>
    public void ShowMenuAtCursor() => _menu.Show(Cursor.Position);

    public void SetLastDictation(bool available) => _last.Enabled = available;

    /// <summary>One row per pending recording with its own actions; the text can only be taken once it is ready.</summary>
    public void SetPending(IReadOnlyList<PendingInfo> pending)
    {
        // The old rows are copied to a list before disposing, so the collection is not changed
        // while it is being walked.
        foreach (var item in _pending.DropDownItems.Cast<ToolStripItem>().ToList())
        {
            item.Dispose();
        }
        // Read once so every row's text is measured against the same moment.
        var now = DateTimeOffset.Now;
        foreach (var info in pending)
        {
            var id = info.Id;
            var ready = info.State == PendingState.Ready;
            // The lambdas below capture id, so each row's actions report their own recording.
            var row = new ToolStripMenuItem(PendingTexts.Line(info, TimeZoneInfo.Local, now));
            row.DropDownItems.Add(Item("Einfügen", () => PendingInsertRequested?.Invoke(id), ready));
            row.DropDownItems.Add(Item("Kopieren", () => PendingCopyRequested?.Invoke(id), ready));
            // Retry is offered only for a recording that has no text yet, is not held and is not
            // being sent; a Sending entry, for example, gets it greyed out.
            row.DropDownItems.Add(Item("Jetzt versuchen", () => PendingRetryRequested?.Invoke(id),
                !ready && !info.Held && info.State != PendingState.Sending));
            // Deleting is possible in every state.
            row.DropDownItems.Add(Item("Löschen", () => PendingDeleteRequested?.Invoke(id)));
            _pending.DropDownItems.Add(row);
        }
        // Delete-all and its separator appear only when there is at least one recording.
        if (pending.Count > 0)
        {
            _pending.DropDownItems.Add(new ToolStripSeparator());
            _pending.DropDownItems.Add(Item("Alle löschen", () => PendingDeleteAllRequested?.Invoke()));
        }
        _pending.Enabled = pending.Count > 0;
        // Three recordings, for example, give the text "Ausstehende Aufnahmen (3)".
        _pending.Text = pending.Count > 0 ? $"Ausstehende Aufnahmen ({pending.Count})" : "Ausstehende Aufnahmen";
    }

    public void Update(QuickAccessState state, DictationState dictation, bool canRepeat, string tooltip)
    {
        _enabled.Checked = state != QuickAccessState.Aus;
        // While recording the same item finishes the dictation. When idle it can only start one if
        // canRepeat holds and quick access is not off; during processing it is disabled.
        _dictate.Text = dictation == DictationState.Recording ? "Diktat abschließen" : "Diktieren";
        _dictate.Enabled = dictation == DictationState.Recording
            || (dictation == DictationState.Idle && canRepeat && state != QuickAccessState.Aus);
        // Cancelling makes sense only while a dictation is recording or being processed.
        _cancel.Enabled = dictation is DictationState.Recording or DictationState.Processing;
        _icon.Icon = IconFor(state);
        // Windows shows at most 127 characters and the setter refuses more.
        _icon.Text = tooltip.Length > 127 ? tooltip[..127] : tooltip;
    }

    private static ToolStripMenuItem Item(string text, Action action, bool enabled = true)
    {
        var item = new ToolStripMenuItem(text) { Enabled = enabled };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// A drawn placeholder symbol: a round badge with a microphone, coloured by state (grey off,
    /// green ready, red recording, amber processing or error).
    /// </summary>
    private Icon IconFor(QuickAccessState state)
    {
        // Every state not named here, the ready states among them, gets green.
        var color = state switch
        {
            QuickAccessState.Aus or QuickAccessState.KeinTextfeld => Color.FromArgb(0x66, 0x6C, 0x72),
            QuickAccessState.Aufnahme or QuickAccessState.Eingerastet => Color.FromArgb(0xC2, 0x33, 0x3A),
            QuickAccessState.Verarbeitung or QuickAccessState.Fehler => Color.FromArgb(0xC0, 0x7A, 0x00),
            _ => Color.FromArgb(0x0B, 0x7A, 0x5C),
        };
        // Drawing happens only on the first request for a colour; later updates reuse the cached
        // icon.
        if (_icons.TryGetValue(color, out var cached))
        {
            return cached;
        }
        // 32 by 32 pixels: a filled circle as the badge, the microphone as a white rounded bar,
        // its holder as an arc with a short stem.
        using var bitmap = new Bitmap(32, 32);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var badge = new SolidBrush(color))
        using (var pen = new Pen(Color.White, 2.5f))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            graphics.FillEllipse(badge, 1, 1, 30, 30);
            graphics.FillRectangle(Brushes.White, 13, 7, 6, 12);
            graphics.FillEllipse(Brushes.White, 13, 4, 6, 6);
            graphics.FillEllipse(Brushes.White, 13, 16, 6, 6);
            graphics.DrawArc(pen, 9, 10, 14, 14, 0, 180);
            graphics.DrawLine(pen, 16, 24, 16, 27);
        }
        // GetHicon creates an unmanaged icon that Icon.FromHandle does not take over. The clone
        // owns its own copy, so the original handle can be destroyed at once.
        var handle = bitmap.GetHicon();
        var icon = (Icon)Icon.FromHandle(handle).Clone();
        DestroyIcon(handle);
        _icons[color] = icon;
        return icon;
    }

    public void Dispose()
    {
        // Hidden first so the symbol leaves the notification area at once. The cached icons are
        // disposed last, after the NotifyIcon that may still show one of them.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
        foreach (var icon in _icons.Values)
        {
            icon.Dispose();
        }
    }
}
