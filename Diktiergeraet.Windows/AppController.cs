/*
 * Acts as the Windows composition root and event hub for dictation. The constructor builds the
 * settings, server endpoint, optional account client, recorder, pending queue, dictation
 * controller, push-to-talk machine and UI windows, then wires their events into this class. Most
 * component events are marshalled to the WPF dispatcher through OnUi. Each handler then updates
 * the overlay, tray, floating icon or the queue from the current state. Start must run once after
 * construction. Settings changes all pass through UpdateSettings, which saves, re-applies
 * activation and refreshes the quick-access display. Dispose stops the controller first, then sets
 * the disposed flag, so that queued UI work is dropped.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using Diktiergeraet.Core.Client;
using Diktiergeraet.Core.Session;
using Diktiergeraet.Contracts;
using Diktiergeraet.Windows.Audio;
using Diktiergeraet.Windows.Backend;
using Diktiergeraet.Windows.Insertion;
using Diktiergeraet.Windows.Native;
using Diktiergeraet.Windows.UI;

namespace Diktiergeraet.Windows;
/// <summary>
/// Implements ISettingsHost so the settings window can read and change settings, the hotkey, the
/// server and autostart through this instance.
/// </summary>
internal sealed class AppController : ISettingsHost, IDisposable
{
    /// <summary>
    /// The wait before a rejected push-to-talk start is checked again equals the state machine's
    /// tap threshold. The recheck therefore happens no earlier than a press could count as a hold.
    /// </summary>
    private static readonly TimeSpan RejectionDelay = PushToTalkStateMachine.DefaultTapThreshold;
    /// <summary>
    /// Per-user registry key and value name read and written by the Autostart property.
    /// AutostartArgument is appended to the stored command line.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "Diktiergeraet";
    private const string AutostartArgument = "--autostart";

    private readonly Application _application;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly ClientLog _log;

    private readonly MessageWindow _messages = new();
    private readonly HotkeyManager _hotkeys;
    private readonly ForegroundTracker _tracker = new();
    private readonly TargetProbe _probe;
    private readonly ClipboardInserter _inserter;
    private readonly IAudioRecorder _recorder;
    private readonly DictationController _controller;
    private readonly PendingQueue _pending;
    /// <summary>
    /// Id of the most recently completed pending recording whose notice has not been shown yet.
    /// ShowPendingReady consumes and clears it, and a newer completion overwrites an older one.
    /// </summary>
    private string? _readyNotice;
    /// <summary>
    /// Last pending count written to the log, so a log line is only written when the count actually
    /// changes.
    /// </summary>
    private int _pendingCount;
    private readonly OverlayWindow _overlay = new();
    private readonly TrayIcon _tray = new();
    private readonly PushToTalkStateMachine _pushToTalk;
    private readonly KeyboardHook _keyboard;
    private readonly FocusMonitor _focus;
    private readonly FloatingIconWindow _floating;
    /// <summary>
    /// Drives the periodic device re-scan in RefreshMicrophoneAsync, because unplugging an input
    /// device raises no event here.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _microphoneTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Both fields are null in single-user mode. Every account path checks them before use.
    /// </summary>
    private readonly AccountClient? _account;
    private readonly AccountMonitor? _monitor;
    private PreviewWindow? _preview;
    private SettingsWindow? _settingsWindow;
    private SignInWindow? _signInWindow;
    private AccountWindow? _accountWindow;
    /// <summary>
    /// Last sign-in state that OnSessionChanged acted on. Repeated SessionChanged events with the
    /// same state are ignored.
    /// </summary>
    private bool _signedIn;
    /// <summary>
    /// A quota warning that arrived during recording or processing. OnStateChanged shows it once
    /// the machine reaches Idle or Preview, then resets it to empty. Empty means nothing is
    /// pending.
    /// </summary>
    private string _pendingQuotaWarning = "";

    /// <summary>
    /// Replaced as a whole record by UpdateSettings and never mutated in place. The many lambdas
    /// handed to components read this field on each call, so they always see the latest settings
    /// without being rebuilt.
    /// </summary>
    private volatile ClientSettings _settings;
    private volatile MicrophoneStatus _microphone;
    /// <summary>
    /// Device names joined by newlines from the previous scan, compared by RefreshMicrophoneAsync
    /// to detect a changed device list.
    /// </summary>
    private string _microphoneDevices = "";
    /// <summary>
    /// Hotkey string last passed to registration, or null when none is registered. ApplyActivation
    /// only re-registers when the setting differs from this value.
    /// </summary>
    private string? _appliedHotkey;
    /// <summary>
    /// Set while the settings window captures a new hotkey. ApplyActivation then does not register
    /// the toggle again until ResumeHotkey.
    /// </summary>
    private bool _hotkeySuspended;
    /// <summary>
    /// True only for the duration of DiscardSilently, to suppress the "discarded" notice in
    /// OnStateChanged.
    /// </summary>
    private bool _silentCancel;
    /// <summary>
    /// Backend state from the previous Changed event, so logging and the failure notice happen only
    /// on a real transition.
    /// </summary>
    private BackendState _lastBackendState;
    /// <summary>
    /// Provider mode reported by the local backend status. The value "mock" adds a test-mode line
    /// to the recording badge.
    /// </summary>
    private string _providerMode = "";
    /// <summary>
    /// Once true, OnUi drops queued actions and most public and event handlers return early.
    /// </summary>
    private bool _disposed;

    public AppController(Application application, string dataDirectory)
    {
        _application = application;
        _dispatcher = application.Dispatcher;
        DataDirectory = dataDirectory;
        // The data directory must exist before the log, the settings, the session store and the
        // pending store create files in it.
        Directory.CreateDirectory(dataDirectory);
        _log = new ClientLog(dataDirectory);
        _settings = ClientSettings.Load(dataDirectory);

        Backend = new BackendHost(dataDirectory);
        // Endpoint resolution combines the saved settings with a URL packaged next to the
        // executable. ServerFromEnvironment only records whether the environment variable is
        // non-empty.
        var packaged = ServerEndpoint.ReadPackagedUrl(AppContext.BaseDirectory);
        Endpoint = ServerEndpoint.Resolve(_settings, packagedUrl: packaged);
        var environment = Environment.GetEnvironmentVariable("DICTATION_SERVER_URL");
        ServerFromEnvironment = environment is { Length: > 0 };
        // True only when no environment override exists, the saved ServerUrl is empty and the
        // resolved endpoint is in account mode. In that case the account server can only have come
        // from the packaged URL.
        ServerFromPackage = !ServerFromEnvironment && _settings.ServerUrl.Length == 0 && Endpoint.IsAccountMode;
        // Account mode talks to a remote service through AccountClient. Otherwise dictation goes
        // to the local BackendHost, and Start launches it.
        if (Endpoint.IsAccountMode)
        {
            _account = new AccountClient(
                Endpoint.BaseAddress,
                Endpoint.CreateHandler(),
                CreateSessionStore(dataDirectory, Endpoint),
                Version);
            _monitor = new AccountMonitor(_account, new QuotaCache(Path.Combine(dataDirectory, "account-quota.json")));
            _signedIn = _account.IsSignedIn;
        }

        // A local function, so the probe and the focus monitor get fresh options from the current
        // settings on every check.
        ProbeOptions Probe() => new(_settings.AllowDictationInTerminal, _settings.CompatibleApps);
        _probe = new TargetProbe(Probe);
        _focus = new FocusMonitor(Probe);

        _hotkeys = new HotkeyManager(_messages);
        _inserter = new ClipboardInserter(_messages, () => _settings.InsertMethod);

        // A non-blank environment path replaces the microphone with a file recorder. TestAudio
        // then also disables microphone status tracking.
        var testWav = Environment.GetEnvironmentVariable("DIKTIERGERAET_TEST_AUDIO_FILE");
        TestAudio = !string.IsNullOrWhiteSpace(testWav);
        _recorder = TestAudio ? new FileAudioRecorder(testWav!) : new MicrophoneRecorder(() => _settings.Microphone);

        // The CanSend lambda reads _controller, which is only assigned a few lines below. Because
        // the lambda reads the field when it is invoked, it sees the controller created here.
        _pending = new PendingQueue(
            CreatePendingStore(dataDirectory, Endpoint),
            CurrentBackend,
            new PendingQueueOptions
            {
                AccountMode = () => AccountMode,
                NetworkAvailable = IsNetworkAvailable,
                CanSend = () => _controller.Machine.State == DictationState.Idle || _controller.Machine.State == DictationState.Preview,
                Owner = () => _monitor?.Account?.AccountId ?? "",
            });

        // The controller receives the same backend selector and the pending queue. Its options are
        // lambdas, so mode, terminal and refocus settings follow later UpdateSettings calls.
        _controller = new DictationController(
            _recorder,
            _probe,
            _inserter,
            CurrentBackend,
            new DictationControllerOptions
            {
                Pending = _pending,
                RefocusOriginalTarget = () => _settings.RefocusOriginalTarget,
                Mode = () => _settings.Mode,
                AllowDictationInTerminal = () => _settings.AllowDictationInTerminal,
                AllowMultilineInTerminal = () => _settings.AllowMultilineInTerminal,
                AccountMode = () => AccountMode,
                NetworkAvailable = IsNetworkAvailable,
            });
        // The push-to-talk machine asks CanStartNow at key press time whether a hold may start
        // recording.
        _pushToTalk = new PushToTalkStateMachine(CanStartNow);
        // Hook results are always queued to the dispatcher with BeginInvoke, even from the UI
        // thread, unlike OnUi, which runs inline there.
        _keyboard = new KeyboardHook(_pushToTalk, result => _dispatcher.BeginInvoke(() => OnPushToTalk(result)));

        // The floating icon reads its saved positions from settings and persists moved positions
        // through UpdateSettings.
        _floating = new FloatingIconWindow(() => _settings.FloatingIconPositions, positions =>
        {
            UpdateSettings(_settings with { FloatingIconPositions = positions });
        });

        // Overlay
        _overlay.SetSize(_settings.BarSize);
        // Audio levels go straight to the overlay, without OnUi.
        _recorder.Level += _overlay.PushLevel;
        if (_recorder is MicrophoneRecorder microphone)
        {
            microphone.Lost += () => OnUi(OnMicrophoneLost);
        }

        // Controller, queue, focus, backend and account events are forwarded through OnUi, so
        // their handlers run on the dispatcher thread and stop after disposal.
        _controller.Machine.Changed += (from, to, trigger) => OnUi(() => OnStateChanged(from, to, trigger));
        _controller.Notice += notice => OnUi(() => OnNotice(notice));
        _controller.PreviewChanged += content => OnUi(() => OnPreviewChanged(content));
        _controller.LastDictationChanged += () => OnUi(OnLastDictationChanged);
        _controller.ProcessingTextChanged += () => OnUi(OnProcessingTextChanged);
        _pending.Changed += () => OnUi(OnPendingChanged);
        _pending.Completed += info => OnUi(() => OnPendingCompleted(info));
        _pending.Dropped += (_, reason) => OnUi(() => OnPendingDropped(reason));
        // Hotkey, overlay, floating icon and tray events are attached directly to their handlers,
        // without OnUi.
        _hotkeys.TogglePressed += OnHotkeyToggle;
        _hotkeys.CancelPressed += _controller.Cancel;
        _overlay.CancelRequested += _controller.Cancel;
        _overlay.ConfirmRequested += _controller.Confirm;
        _floating.Clicked += OnFloatingClick;
        _floating.MenuRequested += _tray.ShowMenuAtCursor;
        _tray.EnabledToggleRequested += OnEnabledToggle;
        _tray.DictateRequested += OnTrayDictate;
        _tray.CancelRequested += _controller.Cancel;
        _tray.ReinsertLastRequested += OnReinsertLast;
        _tray.CopyLastRequested += CopyLastDictation;
        _tray.DiscardLastRequested += OnDiscardLast;
        _tray.PendingInsertRequested += OnPendingInsert;
        _tray.PendingCopyRequested += OnPendingCopy;
        _tray.PendingRetryRequested += OnPendingRetry;
        _tray.PendingDeleteRequested += OnPendingDelete;
        _tray.PendingDeleteAllRequested += OnPendingDeleteAll;
        _tray.AboutRequested += () => ShowSettings(SettingsSection.About);
        _tray.AccountRequested += ShowAccount;
        _tray.SettingsRequested += ShowSettings;
        _tray.ExitRequested += Exit;

        // The foreground tracker pokes the focus monitor, and the monitor's Changed event
        // refreshes the tray and the floating icon.
        _focus.Changed += () => OnUi(UpdateQuickAccess);
        _tracker.ForegroundChanged += _focus.Poke;
        _microphoneTimer.Tick += (_, _) => RefreshMicrophoneAsync();
        Backend.Changed += () => OnUi(OnBackendChanged);
        if (_account is not null && _monitor is not null)
        {
            _account.SessionChanged += () => OnUi(OnSessionChanged);
            _monitor.Changed += () => OnUi(UpdateQuickAccess);
            _monitor.Warning += text => OnUi(() => OnQuotaWarning(text));
        }

        // System events are static. Dispose unsubscribes them, otherwise they would keep this
        // instance reachable.
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;

    }

    public ClientSettings Settings => _settings;
    public string LastUnrecognizedApp => _focus.LastUnrecognizedApp;
    public BackendHost Backend { get; }
    public ServerEndpoint Endpoint { get; }
    public bool ServerFromEnvironment { get; }
    public bool ServerFromPackage { get; }
    public bool AccountMode => Endpoint.IsAccountMode;
    /// <summary>
    /// True only in account mode without a session. In single-user mode _account is null and this
    /// is false.
    /// </summary>
    private bool SignInMissing => _account is { IsSignedIn: false };
    public string DataDirectory { get; }
    public bool HotkeyRegistered { get; private set; }
    public bool KeyboardHookReady { get; private set; }
    public bool TestAudio { get; }
    private bool HoldMode => _settings.Activation == ActivationMode.HoldCtrlWin;
    /// <summary>
    /// Disabled counts as ready, because nothing needs to be registered. When enabled, hold mode
    /// needs the keyboard hook and hotkey mode needs a registered hotkey; for example Enabled with
    /// Hotkey mode and a failed registration gives false.
    /// </summary>
    private bool ActivationReady => !_settings.Enabled || (HoldMode ? KeyboardHookReady : HotkeyRegistered);
    /// <summary>
    /// Formats the assembly version to three components, or "?" when the assembly has no version.
    /// </summary>
    private static string Version => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?";

    private static ProtectedFileSessionStore CreateSessionStore(string dataDirectory, ServerEndpoint endpoint)
    {
        // Die Kopplung an den Dienst steckt in der verschlüsselten Datei, nicht
        // in den Einstellungen. Wechselt die Adresse, liest die Anwendung
        // ins Leere und verlangt eine neue Anmeldung.
        var entropy = Encoding.UTF8.GetBytes(endpoint.Url);
        // The URL bytes serve as additional entropy for DPAPI with CurrentUser scope, so only the
        // same Windows user with the same endpoint URL can unprotect the session file.
        return new ProtectedFileSessionStore(
            Path.Combine(dataDirectory, "account-session.bin"),
            data => ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser),
            data => ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// Single-user mode and loopback servers never depend on the network, so they report true. Only
    /// remote account servers consult the system network status.
    /// </summary>
    private bool IsNetworkAvailable() => !AccountMode
        || Endpoint.BaseAddress.IsLoopback
        || System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();

    /// <summary>
    /// Busy text is updated only while processing, so a late event cannot overwrite the overlay of
    /// another state.
    /// </summary>
    private void OnProcessingTextChanged()
    {
        if (_controller.Machine.State == DictationState.Processing)
        {
            _overlay.SetBusyText(_controller.ProcessingText);
        }
    }

    /// <summary>Der gerade benutzbare Dienst, oder nichts.</summary>
    private IDictationBackend? CurrentBackend()
    {
        // In account mode the account client is returned even without a session. The local backend
        // is returned only while Running, otherwise the result is null.
        if (_account is not null)
        {
            return _account;
        }
        return Backend.State == BackendState.Running ? Backend.Client : null;
    }

    /// <summary>
    /// Used for every event that may arrive on another thread. Actions already on the dispatcher
    /// run synchronously, which DiscardSilently relies on to see its flag during Cancel.
    /// </summary>
    private void OnUi(Action action)
    {
        if (_disposed)
        {
            return;
        }
        if (_dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            _dispatcher.BeginInvoke(action);
        }
    }

    /// <summary>
    /// Runs once after construction, from application startup. The autostart flag only decides
    /// whether startup windows are opened or replaced by overlay notices.
    /// </summary>
    public void Start(bool autostart)
    {
        _log.Write($"Start: Version {Version}, Testaudio {(TestAudio ? "an" : "aus")}, automatisch {(autostart ? "ja" : "nein")}");
        // Activation is applied first, so ActivationReady is known before the final branch chooses
        // between settings, notice or nothing.
        ApplyActivation();
        if (_account is not null)
        {
            _log.Write("Kontobetrieb: Sitzung " + (_account.IsSignedIn ? "vorhanden" : "fehlt") + ", Zertifikat " + (Endpoint.IsPinned ? "festgelegt" : "Kettenprüfung"));
            // Neither task is awaited. Account refresh and backend start continue in the
            // background and report back through events.
            RefreshAccountAsync();
        }
        else
        {
            RestartBackendAsync();
        }
        TargetProbe.WarmUp();
        RefreshMicrophoneAsync();
        _microphoneTimer.Start();
        UpdateQuickAccess();
        _pending.Load();
        // Without a session the first-run flag is still set, and the method returns before the
        // settings window logic, so the sign-in window is the only window shown. At autostart only
        // the overlay notice appears.
        if (SignInMissing)
        {
            if (!_settings.FirstRunCompleted)
            {
                UpdateSettings(_settings with { FirstRunCompleted = true });
            }
            if (autostart)
            {
                ShowRejection(StartRejection.SignInRequired);
            }
            else
            {
                ShowSignIn();
            }
            return;
        }
        // On first run the settings window opens and the flag is saved. If activation is not ready
        // it opens on later runs too. A manual start with everything ready shows the startup
        // message.
        if (!_settings.FirstRunCompleted)
        {
            ShowSettings();
            UpdateSettings(_settings with { FirstRunCompleted = true });
        }
        else if (!ActivationReady)
        {
            ShowSettings();
        }
        else if (!autostart)
        {
            _overlay.ShowNotice(NoticeKind.Info, StartupMessage());
        }
    }

    /// <summary>
    /// Fire-and-forget from Start. A single 30-second token covers both the session refresh and the
    /// quota fetch.
    /// </summary>
    private async Task RefreshAccountAsync()
    {
        // Ohne Sitzung gibt es nichts abzufragen: die Zeile bliebe „Wird geladen …“, bis jemand
        // das Fenster öffnet.
        if (_account is not { IsSignedIn: true } account || _monitor is not { } monitor)
        {
            return;
        }
        // A rejected session refresh is only logged. The quota fetch still runs, and a timeout or
        // disposal in either call ends in the outer catch.
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try
            {
                if (await account.RefreshIfDueAsync(timeout.Token))
                {
                    _log.Write("Konto: Sitzung verlängert");
                }
            }
            catch (BackendException error)
            {
                // Der Dienst lehnt ab; die Anwendung bleibt bis zu einer erneuten Anmeldung
                // sichtbar angemeldet.
                _log.Write($"Konto: Sitzung verlängern – {error.ErrorCode}");
            }
            var fresh = await monitor.RefreshAsync(timeout.Token);
            _log.Write(fresh ? "Konto: Stand abgerufen" : "Konto: Stand nicht abrufbar");
        }
        catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException)
        {
            _log.Write("Konto: Abruf beim Start – TIMEOUT");
        }
    }

    /// <summary>
    /// Reacts only to real transitions of the sign-in state.
    /// </summary>
    private void OnSessionChanged()
    {
        var signedIn = _account is { IsSignedIn: true };
        if (signedIn == _signedIn)
        {
            return;
        }
        _signedIn = signedIn;
        _log.Write(signedIn ? "Konto: angemeldet" : "Konto: keine Sitzung");
        if (signedIn)
        {
            // On sign-in the queue is told, so it can resume sending held recordings.
            _pending.SignedIn();
        }
        else if (_account?.SignedOutByUser == true)
        {
            // Der Nutzer hat sich bewusst abgemeldet: seine Aufnahmen gehören nicht in eine
            // offene Anwendung. Auch wer als Benutzer A aufgenommen hat, wird von B nicht abgespielt.
            RemoveAllPending();
        }
        // Every sign-out, deliberate or not, drops the deferred quota warning and the last
        // dictation and closes the account window. The sign-in notice is shown only when no
        // dictation is running.
        if (!signedIn)
        {
            _pendingQuotaWarning = "";
            _controller.DiscardLastDictation();
            _accountWindow?.Close();
            if (_controller.Machine.State == DictationState.Idle)
            {
                ShowRejection(StartRejection.SignInRequired);
            }
        }
        UpdateQuickAccess();
    }

    /// <summary>
    /// During recording or processing the warning is deferred. Only the newest deferred text is
    /// kept.
    /// </summary>
    private void OnQuotaWarning(string text)
    {
        _log.Write("Konto: Hinweis zum Guthaben");
        if (_controller.Machine.State == DictationState.Idle || _controller.Machine.State == DictationState.Preview)
        {
            _overlay.ShowNotice(NoticeKind.Warning, text);
        }
        else
        {
            _pendingQuotaWarning = text;
        }
    }

    /// <summary>
    /// Single-user mode gets an explanatory notice, a signed-out account gets the sign-in window,
    /// and an existing account window is reused.
    /// </summary>
    public void ShowAccount()
    {
        if (_disposed)
        {
            return;
        }
        if (_account is null || _monitor is null)
        {
            _overlay.ShowNotice(NoticeKind.Info, "Im Einzelplatzbetrieb gibt es kein Konto und kein Minutenguthaben. Der Kontobetrieb wird in den Einstellungen unter „Server (Kontobetrieb)“ eingerichtet.");
            return;
        }
        if (!_account.IsSignedIn)
        {
            ShowSignIn();
            return;
        }
        if (_accountWindow is not null)
        {
            BringToFront(_accountWindow);
            return;
        }
        var window = new AccountWindow(_account, _monitor, Version, _log.Write);
        window.Finished += message => OnUi(() => _overlay.ShowNotice(NoticeKind.Info, message));
        // The Closed handler clears the field only if it still points at this window, so a closing
        // old window cannot erase a newer one.
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_accountWindow, window))
            {
                _accountWindow = null;
            }
        };
        _accountWindow = window;
        window.Show();
        window.Activate();
    }

    /// <summary>
    /// Mirror of ShowAccount: a signed-in user is sent to the account window and an open sign-in
    /// window is reused.
    /// </summary>
    private void ShowSignIn()
    {
        if (_disposed || _account is null || _monitor is null)
        {
            return;
        }
        if (_account.IsSignedIn)
        {
            ShowAccount();
            return;
        }
        if (_signInWindow is not null)
        {
            BringToFront(_signInWindow);
            return;
        }
        // The monitor is captured in a local, so the callback passes a non-null instance to
        // OnSignedIn.
        var monitor = _monitor;
        var window = new SignInWindow(_account, account => OnSignedIn(monitor, account), _log.Write);
        window.Closed += (_, _) =>
        {
            if (ReferenceEquals(_signInWindow, window))
            {
                _signInWindow = null;
            }
        };
        _signInWindow = window;
        window.Show();
        window.Activate();
    }

    private void OnSignedIn(AccountMonitor monitor, Contracts.AccountInfo account)
    {
        // The account info is applied before the disposal check, so the monitor receives it even
        // if the application is closing.
        monitor.Apply(account);
        if (_disposed)
        {
            return;
        }
        // A session that could not be persisted is still active for this run. The warning replaces
        // the usual follow-up.
        if (_account is not null && !_account.SessionPersisted)
        {
            _log.Write("Konto: Sitzung nicht gespeichert");
            _overlay.ShowNotice(NoticeKind.Warning, "Die Anmeldung konnte nicht gespeichert werden. Sie gilt nur, bis das Programm beendet wird.");
            return;
        }
        // After sign-in, missing activation opens settings. Otherwise an idle machine gets the
        // startup message prefixed with a sign-in confirmation.
        if (!ActivationReady)
        {
            ShowSettings();
        }
        else if (_controller.Machine.State == DictationState.Idle)
        {
            _overlay.ShowNotice(NoticeKind.Info, "Angemeldet. " + StartupMessage());
        }
    }

    private static void BringToFront(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Activate();
    }

    /// <summary>
    /// The new server is only saved; Endpoint, the account client and both encrypted stores keep
    /// the current URL until restart.
    /// </summary>
    public async Task ChangeServerAsync(string url, string fingerprint)
    {
        var normalizedUrl = ServerEndpoint.NormalizeUrl(url);
        // An empty URL clears the fingerprint too, so no pin is stored without a server.
        var normalizedFingerprint = normalizedUrl.Length == 0 ? "" : ServerEndpoint.NormalizeFingerprint(fingerprint);
        // Logout is attempted only when signed in and the normalized URL differs from the running
        // endpoint. Its 15-second timeout or disposal is logged, not thrown.
        if (_account is not null && _account.IsSignedIn && normalizedUrl != Endpoint.Url)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                var confirmed = await _account.LogoutAsync(timeout.Token);
                _log.Write(confirmed ? "Konto: abgemeldet (Serverwechsel)" : "Konto: abgemeldet (Serverwechsel, vom Dienst nicht bestätigt)");
            }
            catch (Exception error) when (error is OperationCanceledException or ObjectDisposedException)
            {
                _log.Write("Konto: Abmelden beim Serverwechsel – TIMEOUT");
            }
        }
        // The logout await may have crossed application shutdown.
        if (_disposed)
        {
            return;
        }
        // Eine andere Adresse ist ein anderes Konto: die gespeicherte Aufnahme gehört ihm.
        if (normalizedUrl != Endpoint.Url)
        {
            // Last dictation and pending recordings are dropped only when the URL really changes.
            // Saving the same URL again keeps them.
            _controller.DiscardLastDictation();
            RemoveAllPending();
        }
        _log.Write(normalizedUrl.Length == 0 ? "Serveradresse entfernt (gilt nach Neustart)" : "Serveradresse gespeichert (gilt nach Neustart)");
        UpdateSettings(_settings with { ServerUrl = normalizedUrl, ServerCertSha256 = normalizedFingerprint });
    }

    /// <summary>
    /// Three texts: disabled, hotkey mode with the configured hotkey, or hold mode with Ctrl plus
    /// Windows.
    /// </summary>
    private string StartupMessage()
    {
        if (!_settings.Enabled)
        {
            return "Soter läuft, ist aber ausgeschaltet. Einschalten über das Symbol im Infobereich.";
        }
        if (!HoldMode)
        {
            return "Soter läuft. " + UiText.DisplayHotkey(_settings.Hotkey) + " startet und beendet das Diktat.";
        }
        return "Soter läuft. Strg + Windows gedrückt halten, sprechen, loslassen.";
    }

    /// <summary>
    /// Re-run after every settings change and on ResumeHotkey. It must be idempotent, so the hook
    /// is installed or removed and the hotkey registered only when the current state differs.
    /// </summary>
    private void ApplyActivation()
    {
        _pushToTalk.LatchKey = _settings.LatchKey;
        // The push-to-talk machine is reset before the hook is installed, so a fresh hook starts
        // from a clean key state.
        if (_settings.Enabled && _settings.Activation == ActivationMode.HoldCtrlWin)
        {
            if (!_keyboard.IsInstalled)
            {
                _pushToTalk.Reset();
                KeyboardHookReady = _keyboard.Install();
                _log.Write(KeyboardHookReady ? "Tastenhook installiert" : "Tastenhook nicht verfügbar");
            }
        }
        else
        {
            if (_keyboard.IsInstalled)
            {
                _keyboard.Remove();
                _log.Write("Tastenhook entfernt");
            }
            // Leaving hold mode resets the state machine and feeds the result through
            // OnPushToTalk, so a command produced by the reset is handled like any other.
            KeyboardHookReady = false;
            OnPushToTalk(_pushToTalk.Reset());
        }
        // The toggle hotkey is unregistered whenever the app is disabled or not in hotkey mode.
        // Clearing _appliedHotkey makes a later switch back register again.
        if (!_settings.Enabled || _settings.Activation != ActivationMode.Hotkey)
        {
            _hotkeys.UnregisterToggle();
            _appliedHotkey = null;
            HotkeyRegistered = false;
        }
        else if (!_hotkeySuspended && _appliedHotkey != _settings.Hotkey)
        {
            // Registration is skipped while suspended or when the same hotkey string was already
            // tried, successful or not.
            RegisterCurrentHotkey();
        }
        // Focus monitoring runs only while enabled.
        if (_settings.Enabled)
        {
            _focus.Start();
        }
        else
        {
            _focus.Stop();
        }
        // Icon visibility follows the setting, and Show or Hide is called only on a real change.
        if (_settings.ShowFloatingIcon)
        {
            if (!_floating.IsVisible)
            {
                _floating.ShowIcon();
            }
        }
        else if (_floating.IsVisible)
        {
            _floating.Hide();
        }
    }

    /// <summary>
    /// Passed to the push-to-talk machine as its start check, evaluated against the monitor's
    /// current focus.
    /// </summary>
    private StartRejection CanStartNow() => CheckStart(_focus.Current);

    /// <summary>
    /// Latched is always false here, because the check is about starting, not about an existing
    /// recording.
    /// </summary>
    private StartRejection CheckStart(FocusTargetKind focus)
    {
        var rejection = QuickAccess.CanStart(new QuickAccessInput(
            _settings.Enabled,
            _controller.Machine.State,
            false,
            focus,
            _microphone));
        // Disabled and Busy win over a missing sign-in. Any other result, including None, becomes
        // SignInRequired when the account has no session.
        if (rejection is StartRejection.Disabled or StartRejection.Busy)
        {
            return rejection;
        }
        return SignInMissing ? StartRejection.SignInRequired : rejection;
    }

    /// <summary>
    /// Signed out and idle shows the sign-in notice. In any other state the toggle still runs, so a
    /// running dictation can be finished or stopped.
    /// </summary>
    private void OnHotkeyToggle()
    {
        if (SignInMissing && _controller.Machine.State == DictationState.Idle)
        {
            ShowRejection(StartRejection.SignInRequired);
            return;
        }
        _controller.Toggle();
    }

    /// <summary>
    /// Dispatches each push-to-talk command. Every case also runs when results come from Reset or
    /// RetryStart inside this class.
    /// </summary>
    private void OnPushToTalk(PushToTalkResult result)
    {
        if (_disposed)
        {
            return;
        }
        switch (result.Command)
        {
            case PushToTalkCommand.Start:
                StartFromKeys();
                break;
            case PushToTalkCommand.Latch:
                _log.Write("Sprechtaste: eingerastet");
                if (_controller.Machine.State == DictationState.Recording)
                {
                    _overlay.SetLatched(true);
                    _overlay.ShowNotice(NoticeKind.Info, "Eingerastet – mit ✓ oder erneut Strg + Windows abschließen.", TimeSpan.FromSeconds(2.5));
                }
                UpdateQuickAccess();
                break;
            case PushToTalkCommand.Finish:
                _log.Write("Sprechtaste: Abschluss");
                _controller.Confirm();
                break;
            case PushToTalkCommand.Discard:
                _log.Write("Sprechtaste: verworfen");
                DiscardSilently();
                break;
            case PushToTalkCommand.Rejected:
                OnStartRejected(result.Rejection);
                break;
        }
    }

    /// <summary>
    /// async void, because it is started from a key handler. The await below lets the hook handler
    /// return before the focus recheck finishes.
    /// </summary>
    private async void StartFromKeys()
    {
        _log.Write("Sprechtaste: Start");
        // The mask key is sent only when the setting is on, and SendMaskKey itself checks that a
        // Windows key is still held.
        if (_settings.MaskWindowsKey)
        {
            SendMaskKey();
        }
        _controller.Start();
        // If the controller refused to start, the push-to-talk machine is told the dictation
        // ended, otherwise it would still believe a recording is running.
        if (_controller.Machine.State != DictationState.Recording)
        {
            _pushToTalk.NotifyDictationEnded();
            return;
        }

        // Manche Anwendungen geben den Fensterfokus erst kurz nach dem Start preis.
        // Wir prüfen deshalb noch einmal, bevor im falschen Fenster weiter aufgenommen wird.
        var session = _controller.Machine.SessionId;
        // The session id taken before the await guards the recheck. If the recording ended,
        // restarted or was replaced meanwhile, nothing is discarded.
        var focus = await _focus.RefreshAsync();
        // A null focus or a writable target keeps the recording. Any other target discards it
        // silently and shows the matching rejection.
        if (_disposed || focus is null or FocusTargetKind.Writable
            || _controller.Machine.State != DictationState.Recording
            || _controller.Machine.SessionId != session)
        {
            return;
        }
        DiscardSilently();
        ShowRejection(QuickAccess.RejectionFor(focus.Value));
    }

    /// <summary>
    /// Does nothing unless a left or right Windows key is currently down.
    /// </summary>
    private static void SendMaskKey()
    {
        if (!NativeMethods.IsKeyDown(NativeMethods.VK_LWIN) && !NativeMethods.IsKeyDown(NativeMethods.VK_RWIN))
        {
            return;
        }
        // One key-down and one key-up for the same key code are injected together by a single
        // SendInput call.
        var inputs = new[]
        {
            NativeMethods.KeyInput(0xE8, false),
            NativeMethods.KeyInput(0xE8, true),
        };
        NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<NativeMethods.INPUT>());
    }

    /// <summary>
    /// async void, started from OnPushToTalk. After the delay it only continues while the state
    /// machine still reports the same rejected hold.
    /// </summary>
    private async void OnStartRejected(StartRejection rejection)
    {
        // Ein Tastendruck braucht gelegentlich einen Moment, bis das Zielfenster den
        // Fokus meldet. Erst nach dieser Wartezeit wird neu geprüft.
        await Task.Delay(RejectionDelay);
        if (_disposed || !_pushToTalk.IsRejectedHold)
        {
            return;
        }
        // For a missing text field the focus is probed again. If it is writable now, the start is
        // retried.
        if (rejection is StartRejection.NoTextField)
        {
            var focus = await _focus.RefreshAsync();
            if (_disposed)
            {
                return;
            }
            if (focus == FocusTargetKind.Writable)
            {
                // RetryStart returns Start only while the keys are still held. Otherwise a hint is
                // shown, and only when a start would now be allowed.
                var retry = _pushToTalk.RetryStart();
                if (retry.Command == PushToTalkCommand.Start)
                {
                    OnPushToTalk(retry);
                }
                else if (CanStartNow() == StartRejection.None)
                {
                    // Der Nutzer hat bereits losgelassen: ein Neustart käme zu spät. Der
                    // Hinweis nennt den Ablauf.
                    _overlay.ShowNotice(NoticeKind.Info, "Textfeld erkannt – bitte Strg + Windows noch einmal gedrückt halten.");
                }
                return;
            }
            // A non-writable result replaces the original rejection with the one for the freshly
            // probed target. A null focus maps through the default enum value.
            rejection = QuickAccess.RejectionFor(focus.GetValueOrDefault());
        }
        else if (rejection == StartRejection.MicrophoneUnavailable)
        {
            // After a microphone rejection the device list is rescanned and the start retried. If
            // it still fails, the original rejection is shown.
            await RefreshMicrophoneAsync();
            if (_disposed)
            {
                return;
            }
            // Der Nutzer kann das Mikrofon im rejection-Zeitfenster wieder freigeben.
            var retry = _pushToTalk.RetryStart();
            if (retry.Command == PushToTalkCommand.Start)
            {
                OnPushToTalk(retry);
                return;
            }
        }
        ShowRejection(rejection);
    }

    /// <summary>
    /// None is ignored. A microphone problem shows as an error, every other rejection as a warning.
    /// </summary>
    private void ShowRejection(StartRejection rejection)
    {
        if (rejection == StartRejection.None)
        {
            return;
        }
        var kind = rejection == StartRejection.MicrophoneUnavailable ? NoticeKind.Error : NoticeKind.Warning;
        _log.Write($"Hinweis: {QuickAccess.RejectionCode(rejection)} ({kind})");
        if (rejection == StartRejection.NoTextField)
        {
            _log.Write("Zielerkennung: " + _focus.Diagnosis);
        }
        // Only sign-in and microphone rejections get an action button: sign-in opens the sign-in
        // window, microphone opens the settings.
        var (action, handler) = rejection switch
        {
            StartRejection.SignInRequired => (DictationMessages.ActionLabel(PreviewAction.SignIn), (Action?)ShowSignIn),
            StartRejection.MicrophoneUnavailable => (DictationMessages.ActionLabel(PreviewAction.OpenSettings), (Action?)ShowSettings),
            _ => ("", null),
        };
        _overlay.ShowNotice(kind, QuickAccess.RejectionMessage(rejection), null, action, handler);
    }

    private void OpenMicrophoneSettings()
    {
        _log.Write(AccountUi.OpenMicrophoneSettings() ? "Mikrofoneinstellungen geöffnet" : "Mikrofoneinstellungen ließen sich nicht öffnen");
    }

    /// <summary>
    /// Cancels only a running recording and suppresses the usual "discarded" notice, for cases
    /// where the caller shows its own message or none.
    /// </summary>
    private void DiscardSilently()
    {
        if (_controller.Machine.State != DictationState.Recording)
        {
            return;
        }
        // The flag is seen by OnStateChanged only if the state change arrives synchronously on the
        // UI thread during Cancel. The finally resets it even when Cancel throws.
        _silentCancel = true;
        try
        {
            _controller.Cancel();
        }
        finally
        {
            _silentCancel = false;
        }
    }

    // Die vorliegende Prüfung stammt noch von dem Fokus, der vorhanden war, bevor
    // diese Aufnahme überhaupt begann. Die Prüfung wird deshalb jetzt und mit den
    // tatsächlich geltenden Optionen gemacht.
    private async Task StartAfterFreshCheckAsync(string source)
    {
        // Used by the floating icon and the tray, which start without the push-to-talk machine.
        var focus = await _focus.RefreshAsync();
        if (_disposed)
        {
            return;
        }
        var rejection = CheckStart(focus.GetValueOrDefault());
        if (rejection != StartRejection.None)
        {
            ShowRejection(rejection);
            return;
        }
        _log.Write(source + ": Start");
        _controller.Start();
        // With the hook installed, the push-to-talk machine is told about the started recording,
        // so a later Ctrl plus Windows press can finish it.
        if (_controller.Machine.State == DictationState.Recording && _keyboard.IsInstalled)
        {
            _pushToTalk.NotifyDictationStarted();
            UpdateQuickAccess();
        }
    }

    /// <summary>
    /// A click starts dictation only in the ready state. Every other state explains itself through
    /// a notice.
    /// </summary>
    private async void OnFloatingClick()
    {
        if (_disposed)
        {
            return;
        }
        var state = CurrentQuickAccessState();
        // Without a session every state except off shows the sign-in notice.
        if (SignInMissing && state != QuickAccessState.Aus)
        {
            ShowRejection(StartRejection.SignInRequired);
            return;
        }
        // Error states become error notices, recording, latched and processing become info
        // notices, and the rest become warnings.
        if (state != QuickAccessState.Bereit)
        {
            _log.Write($"Symbol: Klick ohne Start ({state})");
            _overlay.ShowNotice(
                state == QuickAccessState.Fehler ? NoticeKind.Error
                    : state is QuickAccessState.Aufnahme or QuickAccessState.Eingerastet or QuickAccessState.Verarbeitung ? NoticeKind.Info
                    : NoticeKind.Warning,
                QuickAccess.ClickMessage(state));
            return;
        }
        await StartAfterFreshCheckAsync("Symbol");
    }

    /// <summary>
    /// Switching off cancels a running recording first. Processing is not cancelled.
    /// </summary>
    private void OnEnabledToggle()
    {
        var wasEnabled = _settings.Enabled;
        var nowEnabled = !wasEnabled;
        if (!nowEnabled && _controller.Machine.State == DictationState.Recording)
        {
            _controller.Cancel();
        }
        _log.Write(nowEnabled ? "Diktiergerät eingeschaltet" : "Diktiergerät ausgeschaltet");
        UpdateSettings(_settings with { Enabled = nowEnabled });
        // If activation is not usable after switching on, the settings window opens.
        if (nowEnabled && !ActivationReady)
        {
            ShowSettings();
        }
    }

    /// <summary>Für die Anzeige. Ist die Anwendung schon abgeschaltet, passiert nichts.</summary>
    public void SwitchOff()
    {
        if (_disposed || !_settings.Enabled)
        {
            return;
        }
        OnEnabledToggle();
    }

    // Sperren, Benutzerwechsel und der Energiesparmodus können die laufende Aufnahme
    // mitten im Satz beenden. Ohne diese Ereignisse bliebe sie stehen.
    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // Lock, logoff and both disconnect reasons stop a recording. Other session switch reasons
        // are ignored.
        if (e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.SessionLogoff or SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.RemoteDisconnect)
        {
            OnUi(() => StopForSystemEvent("Sitzung gesperrt"));
        }
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        // Both suspend and resume stop a recording. Resume also kicks the pending queue.
        if (e.Mode is PowerModes.Suspend or PowerModes.Resume)
        {
            OnUi(() => StopForSystemEvent("Energiesparen"));
        }
        if (e.Mode == PowerModes.Resume)
        {
            // Nach dem Aufwachen muss die Erreichbarkeit neu bewertet werden.
            _pending.Kick(false);
        }
    }

    /// <summary>
    /// Re-places the floating icon on the UI thread after any display change.
    /// </summary>
    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // Ein abgezogener oder in der Auflösung geänderter Bildschirm lässt gemerkte Positionen
        // ins Leere zeigen: sie sind dann nicht zu sehen und auch nicht zu greifen.
        OnUi(_floating.Place);
    }

    private void StopForSystemEvent(string reason)
    {
        _log.Write("Schnellsteuerung zurückgesetzt: " + reason);
        // Recording state is read before the reset and discard, because those change it, and the
        // notice depends on it.
        var wasRecording = _controller.Machine.State == DictationState.Recording;
        // Resetting push-to-talk first clears held or latched key state before the recording is
        // cancelled.
        OnPushToTalk(_pushToTalk.Reset());
        DiscardSilently();
        if (wasRecording)
        {
            _overlay.ShowNotice(NoticeKind.Warning, "Aufnahme verworfen – nichts eingefügt.");
        }
    }

    /// <summary>
    /// Acts only while recording. It resets push-to-talk, discards silently, marks the microphone
    /// faulted, notifies the user and starts a rescan.
    /// </summary>
    private void OnMicrophoneLost()
    {
        if (_controller.Machine.State != DictationState.Recording)
        {
            return;
        }
        _log.Write("Hinweis: MICROPHONE_LOST (Error)");
        OnPushToTalk(_pushToTalk.Reset());
        DiscardSilently();
        SetMicrophone(MicrophoneStatus.Faulted);
        _overlay.ShowNotice(NoticeKind.Error, "Das Mikrofon ist ausgefallen. Die Aufnahme wurde verworfen – nichts eingefügt.");
        RefreshMicrophoneAsync();
    }

    /// <summary>
    /// Test audio never changes the status. An unchanged status neither logs nor refreshes the
    /// display.
    /// </summary>
    private void SetMicrophone(MicrophoneStatus status)
    {
        if (TestAudio || _microphone == status)
        {
            return;
        }
        _microphone = status;
        _log.Write("Mikrofon: " + status);
        UpdateQuickAccess();
    }

    // Das Abziehen des Eingabegeräts wird nicht gemeldet. Die Geräteliste wird deshalb
    // regelmäßig neu ausgewertet, jedoch nicht während einer Aufnahme.
    private async Task RefreshMicrophoneAsync()
    {
        // Skipped during recording, so the scan cannot interfere with the active device.
        if (TestAudio || _disposed || _controller.Machine.State == DictationState.Recording)
        {
            return;
        }
        // Device enumeration runs on the thread pool. After the await the result is handled on the
        // captured context.
        var devices = await Task.Run(MicrophoneRecorder.DeviceNames);
        if (_disposed)
        {
            return;
        }
        // The joined names are always stored, even when the status does not change.
        var joined = string.Join("\n", devices);
        var changed = joined != _microphoneDevices;
        _microphoneDevices = joined;
        // No devices means Missing. Missing becomes Available as soon as any device appears, but
        // Faulted only recovers when the list differs; for example "A" then "A\nB" recovers, "A"
        // then "A" stays faulted.
        if (devices.Count == 0)
        {
            SetMicrophone(MicrophoneStatus.Missing);
        }
        else if (_microphone == MicrophoneStatus.Missing
            || (_microphone == MicrophoneStatus.Faulted && changed))
        {
            SetMicrophone(MicrophoneStatus.Available);
        }
    }

    /// <summary>
    /// Logs every controller notice and picks the action button: the system microphone settings,
    /// this app's settings for the microphone-unavailable code, or copying the last dictation.
    /// </summary>
    private void OnNotice(DictationNotice notice)
    {
        _log.Write($"Hinweis: {notice.Code} ({notice.Kind})");
        if (notice.Action == PreviewAction.OpenSettings)
        {
            _overlay.ShowNotice(notice.Kind, notice.Message, null,
                DictationMessages.ActionLabel(PreviewAction.OpenSettings), OpenMicrophoneSettings);
        }
        else if (notice.Code == QuickAccess.RejectionCode(StartRejection.MicrophoneUnavailable))
        {
            _overlay.ShowNotice(notice.Kind, notice.Message, null,
                DictationMessages.ActionLabel(PreviewAction.OpenSettings), ShowSettings);
        }
        else if (notice.Action == PreviewAction.Copy)
        {
            _overlay.ShowNotice(notice.Kind, notice.Message, null,
                DictationMessages.ActionLabel(PreviewAction.Copy), CopyLastDictation);
        }
        else
        {
            _overlay.ShowNotice(notice.Kind, notice.Message);
        }
        // These two codes mark the microphone faulted and trigger a rescan, so the status recovers
        // when the device list changes.
        if (notice.Code is "MICROPHONE_ERROR" or "MICROPHONE_SILENT")
        {
            SetMicrophone(MicrophoneStatus.Faulted);
            RefreshMicrophoneAsync();
        }
    }

    /// <summary>
    /// Runs for every machine transition. It may run after later transitions when the event was
    /// queued, so some checks read the current machine state instead of the arguments.
    /// </summary>
    private void OnStateChanged(DictationState from, DictationState to, DictationTrigger trigger)
    {
        _log.Write($"Zustand: {from} -> {to} ({trigger})");
        ApplyCancelKey();
        if (from == DictationState.Recording)
        {
            // The current state is checked, not the target state, so a recording that already
            // restarted does not end push-to-talk.
            if (_controller.Machine.State != DictationState.Recording)
            {
                _pushToTalk.NotifyDictationEnded();
            }
            // Reaching Processing proves that audio arrived, so a faulted microphone is marked
            // available again.
            if (to == DictationState.Processing && _microphone == MicrophoneStatus.Faulted)
            {
                // Soter hat eine Aufnahme bekommen, also ist das Mikrofon wieder da.
                SetMicrophone(MicrophoneStatus.Available);
            }
        }
        // The overlay follows the target state: a bar with the foreground window and badge while
        // recording, a cancellable busy bar during processing, a fixed busy bar during insertion,
        // otherwise hidden.
        switch (to)
        {
            case DictationState.Recording:
                _overlay.ShowRecording(NativeMethods.GetForegroundWindow(), Badge());
                break;
            case DictationState.Processing:
                _overlay.ShowBusy(_controller.ProcessingText, canCancel: true);
                break;
            case DictationState.Inserting:
                _overlay.ShowBusy("Füge ein …", canCancel: false);
                break;
            default:
                _overlay.HideBar();
                break;
        }

        // On reaching Idle: after an insert, a deferred quota warning is merged into the
        // "inserted" notice; a user cancel from recording or processing shows the discard notice
        // unless DiscardSilently is running.
        if (to == DictationState.Idle)
        {
            // Inserted is the only trigger that means text was inserted. The quota warning is
            // attached to the "inserted" notice instead of being shown separately.
            var inserted = trigger == DictationTrigger.Inserted;
            if (inserted && _pendingQuotaWarning.Length > 0)
            {
                _overlay.ShowNotice(NoticeKind.Warning, "Eingefügt. " + _pendingQuotaWarning);
            }
            else if (inserted)
            {
                _overlay.ShowNotice(NoticeKind.Info, "Eingefügt", TimeSpan.FromSeconds(1.2));
            }
            else if (trigger == DictationTrigger.Cancel && !_silentCancel && from is DictationState.Recording or DictationState.Processing)
            {
                _overlay.ShowNotice(NoticeKind.Info, "Verworfen – nichts eingefügt", TimeSpan.FromSeconds(1.6));
            }
        }
        // For any other path to Idle or Preview the deferred warning is shown on its own. In every
        // case it is cleared, so it appears once.
        if ((to == DictationState.Idle || to == DictationState.Preview) && _pendingQuotaWarning.Length > 0)
        {
            // Der Guthaben-Hinweis folgt auf den Ausgang der Erkennung (DictationTrigger.Inserted).
            if (trigger != DictationTrigger.Inserted)
            {
                _overlay.ShowNotice(NoticeKind.Warning, _pendingQuotaWarning);
            }
            _pendingQuotaWarning = "";
        }
        // Idle is when queued recordings may be sent and a completed pending notice may be shown.
        if (to == DictationState.Idle)
        {
            _pending.Kick(false);
            ShowPendingReady();
        }

        UpdateQuickAccess();
    }

    /// <summary>
    /// Called on each state change and after each settings update, so the cancel key follows both.
    /// </summary>
    private void ApplyCancelKey()
    {
        // Nur während der Aufnahme und der Erkennung. Im Fehlerzustand ist es eine
        // Tastenkombination wie jede andere und gehört wieder anderen Programmen.
        _hotkeys.SetCancelKey(_settings.EscapeCancels && _controller.Machine.State is
            DictationState.Recording or DictationState.Processing);
    }

    /// <summary>
    /// Joins up to three status lines with " · " for the recording bar. Returns null when none
    /// applies.
    /// </summary>
    private string? Badge()
    {
        var parts = new List<string>(2);
        if (TestAudio)
        {
            parts.Add("Testaudio – das Mikrofon ist nicht aktiv");
        }
        if (_providerMode == "mock")
        {
            parts.Add("Testmodus – es wird ein Beispieltext geliefert");
        }
        if (!IsNetworkAvailable())
        {
            parts.Add("Keine Verbindung – Aufnahme läuft weiter.");
        }
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>
    /// Any previous preview window is closed before a new one opens; null content just closes it.
    /// </summary>
    private void OnPreviewChanged(PreviewContent? content)
    {
        // The field is cleared before the old window closes, so its Dismissed handler cannot clear
        // the reference to a newer window.
        var previous = _preview;
        _preview = null;
        previous?.CloseSilently();
        if (content is null)
        {
            return;
        }
        _log.Write($"Vorschau: {content.Code}, Text {(content.Text.Length > 0 ? "vorhanden" : "leer")}{(content.Detail.Length > 0 ? $", Merkmal: {content.Detail}" : "")}");
        var window = new PreviewWindow(content);
        window.RetryRequested += _controller.Retry;
        window.DiscardRequested += _controller.Cancel;
        window.ActionRequested += OnPreviewAction;
        // Dismissing a window still tells the controller to close the preview, but clears the
        // field only if this window is still current.
        window.Dismissed += () =>
        {
            if (ReferenceEquals(_preview, window))
            {
                _preview = null;
            }
            _controller.ClosePreview();
        };
        _preview = window;
        window.Show();
    }

    /// <summary>
    /// Only three actions are handled here. Any other action is logged and otherwise ignored.
    /// </summary>
    private void OnPreviewAction(PreviewAction action)
    {
        _log.Write("Vorschau: Aktion " + action);
        switch (action)
        {
            case PreviewAction.SignIn:
                ShowSignIn();
                break;
            case PreviewAction.ViewAccount:
                ShowAccount();
                break;
            // OpenSettings from the preview leads to the settings' account page, where the
            // OpenAI key is kept.
            case PreviewAction.OpenSettings:
                ShowSettings(SettingsSection.Account);
                break;
        }
    }

    /// <summary>
    /// From the tray, a non-idle machine is toggled. An idle one first brings back the last
    /// foreground window, because the tray click itself takes focus.
    /// </summary>
    private async void OnTrayDictate()
    {
        if (_controller.Machine.State != DictationState.Idle)
        {
            _controller.Toggle();
            return;
        }
        if (SignInMissing)
        {
            ShowRejection(StartRejection.SignInRequired);
            return;
        }
        // A zero handle or failed activation means no target window, reported as a missing text
        // field.
        var window = _tracker.LastWindow;
        if (window == 0 || !await TargetProbe.ActivateAsync(window))
        {
            ShowRejection(StartRejection.NoTextField);
            return;
        }
        // A short pause before probing gives the reactivated window time to report focus.
        await Task.Delay(150);
        await StartAfterFreshCheckAsync("Infobereich");
    }

    private static Core.Client.PendingRecordingStore CreatePendingStore(string dataDirectory, ServerEndpoint endpoint)
    {
        // Wie bei der gemerkten Kopplung: jemand mit Zugriff auf diese Benutzersitzung soll
        // nicht einfach fremde Sprachaufnahmen lesen können, nur weil sie auf der Platte
        // liegen. Und wer Aufnahmen eines Diensts mitnimmt, kann sie nicht an einem anderen
        // abspielen.
        var entropy = Encoding.UTF8.GetBytes("ausstehend|" + endpoint.Url);
        // The entropy prefix differs from the session store, so a session blob and a pending
        // recording cannot be unprotected with each other's entropy, even for the same URL.
        return new Core.Client.PendingRecordingStore(Path.Combine(dataDirectory, "ausstehend"),
            data => ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser),
            data => ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser));
    }

    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        // Der Netzstand trifft nicht auf dem UI-Faden ein; die Schlange ist von jedem
        // Faden aus sicher anzustoßen.
        if (!_disposed && IsNetworkAvailable())
        {
            _pending.Kick(true);
        }
    }

    /// <summary>
    /// Pushes a fresh snapshot to the tray on every change. The log line is written only when the
    /// count differs from the previous one.
    /// </summary>
    private void OnPendingChanged()
    {
        if (_disposed)
        {
            return;
        }
        var snapshot = _pending.Snapshot();
        _tray.SetPending(snapshot);
        if (snapshot.Count != _pendingCount)
        {
            _pendingCount = snapshot.Count;
            _log.Write($"Ausstehende Aufnahmen: {snapshot.Count}");
        }
    }

    /// <summary>
    /// Remembers the finished recording and shows its notice right away when idle, otherwise on the
    /// next transition to Idle.
    /// </summary>
    private void OnPendingCompleted(PendingInfo info)
    {
        _log.Write("Ausstehende Aufnahme: fertig");
        _readyNotice = info.Id;
        if (_controller.Machine.State == DictationState.Idle)
        {
            ShowPendingReady();
        }
    }

    // Die Meldung geht, sobald die Anwendung wieder bereit ist, nicht schon bei der Übergabe:
    // wer gerade diktiert, soll sich nicht unterbrochen fühlen.
    private void ShowPendingReady()
    {
        // The id is cleared before showing, so each completion is announced at most once. If the
        // text has vanished meanwhile, nothing is shown.
        var id = _readyNotice;
        if (id is null)
        {
            return;
        }
        _readyNotice = null;
        if (_pending.TextOf(id) is null)
        {
            return;
        }
        _overlay.ShowNotice(NoticeKind.Info,
            "Dein Diktat ist fertig. Kopieren oder später einfügen: Symbol im Infobereich → „Ausstehende Aufnahmen“.",
            TimeSpan.FromSeconds(12),
            "Einfügen", () => OnPendingInsert(id));
    }

    /// <summary>
    /// Unreadable recordings are reported as info, every other drop reason as a warning.
    /// </summary>
    private void OnPendingDropped(PendingDropReason reason)
    {
        _log.Write($"Ausstehende Aufnahme: gelöscht ({reason})");
        _overlay.ShowNotice(
            reason == PendingDropReason.Unreadable ? NoticeKind.Info : NoticeKind.Warning,
            DictationMessages.ForPendingDrop(reason));
    }

    /// <summary>
    /// The text is taken into the controller as the last dictation. Reinsertion then removes it
    /// from the queue through Taken after a successful insert.
    /// </summary>
    private async void OnPendingInsert(string id)
    {
        if (_disposed)
        {
            return;
        }
        // A null text means the entry was already removed or sent.
        var text = _pending.TextOf(id);
        if (text is null)
        {
            _overlay.ShowNotice(NoticeKind.Info, "Diese Aufnahme gibt es nicht mehr.");
            return;
        }
        // Derselbe Pfad wie das letzte Diktat: Fenster merken, erst einfügen,
        // danach löschen.
        _controller.AdoptLastDictation(text);
        await ReinsertLastCoreAsync();
    }

    private void OnPendingCopy(string id)
    {
        if (_disposed)
        {
            return;
        }
        var text = _pending.TextOf(id);
        if (text is null)
        {
            _overlay.ShowNotice(NoticeKind.Info, "Diese Aufnahme gibt es nicht mehr.");
            return;
        }
        // The entry is removed only after the clipboard accepted the text. A busy clipboard keeps
        // it queued.
        try
        {
            Clipboard.SetDataObject(text, true);
            _pending.Remove(id);
            _log.Write("Ausstehende Aufnahme: kopiert und gelöscht");
            _overlay.ShowNotice(NoticeKind.Info, "Diktat kopiert.", TimeSpan.FromSeconds(1.6));
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            _overlay.ShowNotice(NoticeKind.Warning, "Die Zwischenablage ist gerade von einem anderen Programm belegt. Bitte versuche es noch einmal.");
        }
    }

    /// <summary>
    /// Asks the queue to retry one entry now.
    /// </summary>
    private void OnPendingRetry(string id)
    {
        if (!_disposed)
        {
            _log.Write("Ausstehende Aufnahme: jetzt versuchen");
            _pending.RetryNow(id);
        }
    }

    /// <summary>
    /// A stored, retryable preview refers to a pending entry, so it is cancelled before the queue
    /// is emptied.
    /// </summary>
    private void RemoveAllPending()
    {
        if (_controller.Preview is { Stored: true, CanRetry: true })
        {
            _controller.Cancel();
        }
        _pending.RemoveAll();
    }

    private void OnPendingDelete(string id)
    {
        if (!_disposed)
        {
            // A held entry is being prepared by the controller, so the dictation is cancelled
            // before the entry is removed.
            if (_pending.Snapshot().Any(info => info.Id == id && info.Held))
            {
                // Sie wird gerade vorbereitet, ihr Text liegt noch nicht vor.
                _controller.Cancel();
            }
            _pending.Remove(id);
            _log.Write("Ausstehende Aufnahme: vom Nutzer gelöscht");
            _overlay.ShowNotice(NoticeKind.Info, "Gespeicherte Aufnahme gelöscht.", TimeSpan.FromSeconds(1.6));
        }
    }

    /// <summary>
    /// Removes every pending entry through RemoveAllPending and confirms with a notice.
    /// </summary>
    private void OnPendingDeleteAll()
    {
        if (!_disposed)
        {
            RemoveAllPending();
            _log.Write("Ausstehende Aufnahmen: alle vom Nutzer gelöscht");
            _overlay.ShowNotice(NoticeKind.Info, "Alle gespeicherten Aufnahmen gelöscht.", TimeSpan.FromSeconds(1.6));
        }
    }

    /// <summary>
    /// Keeps the tray's last-dictation items in step with the controller.
    /// </summary>
    private void OnLastDictationChanged()
    {
        if (!_disposed)
        {
            _tray.SetLastDictation(_controller.HasLastDictation);
        }
    }

    private async void OnReinsertLast()
    {
        await ReinsertLastCoreAsync();
    }

    /// <summary>
    /// Shared by the tray's reinsert and the pending insert. Returns null when nothing was
    /// attempted, otherwise the controller's outcome.
    /// </summary>
    private async Task<ReinsertOutcome?> ReinsertLastCoreAsync()
    {
        if (_disposed)
        {
            return null;
        }
        // Im Leerlauf springt das Eingabegerät zuerst auf das gemerkte Fenster zurück,
        // danach wird eingefügt.
        if (_controller.HasLastDictation
            && _controller.Machine.State is DictationState.Idle or DictationState.Preview)
        {
            // When idle or in preview, the last remembered foreground window is activated first
            // and given 150 ms. In other states the controller decides alone.
            var window = _tracker.LastWindow;
            if (window == 0 || !await TargetProbe.ActivateAsync(window))
            {
                _log.Write("Letztes Diktat: erneut einfügen – kein Zielfenster");
                // Eine Einfügen-Schaltfläche gibt es hier nicht: bliebe das Zielfenster weiter
                // aus, schlüge sie gleich wieder mit genau dieser Meldung fehl.
                _overlay.ShowNotice(NoticeKind.Warning,
                    "Bitte wähle ein Textfeld aus oder kopiere das letzte Diktat.",
                    null, DictationMessages.ActionLabel(PreviewAction.Copy), CopyLastDictation);
                return null;
            }
            await Task.Delay(150);
            if (_disposed)
            {
                return null;
            }
        }
        // After a successful insert, the delivered text is marked as taken, so a matching pending
        // entry is released.
        var outcome = await _controller.ReinsertLastAsync();
        if (outcome.Result == ReinsertResult.Inserted)
        {
            var delivered = _controller.LastDictation;
            if (delivered is not null)
            {
                _pending.Taken(delivered);
            }
        }
        // The block reason is appended to the log line only when there is one. A blocked result
        // also logs the focus diagnosis.
        _log.Write($"Letztes Diktat: erneut einfügen – {outcome.Result}{(outcome.Reason == InsertBlockReason.None ? "" : $" ({outcome.Reason})")}");
        if (outcome.Result == ReinsertResult.Blocked && !_disposed)
        {
            _log.Write("Zielerkennung: " + _focus.Diagnosis);
        }
        return outcome;
    }

    /// <summary>
    /// Copies the last dictation with the text kept after exit, marks it as taken in the queue, and
    /// offers a retry button when the clipboard is busy.
    /// </summary>
    private void CopyLastDictation()
    {
        if (_disposed)
        {
            return;
        }
        var text = _controller.LastDictation;
        if (text is null)
        {
            _overlay.ShowNotice(NoticeKind.Info, "Es gibt kein letztes Diktat.");
            return;
        }
        try
        {
            // Mit true bleibt der Text auch nach dem Beenden in der Zwischenablage.
            Clipboard.SetDataObject(text, true);
            _pending.Taken(text);
            _log.Write("Letztes Diktat: kopiert");
            _overlay.ShowNotice(NoticeKind.Info, "Letztes Diktat kopiert.", TimeSpan.FromSeconds(1.6));
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // Die Zwischenablage ist gerade von einem anderen Programm belegt. Das kommt vor, ist
            // aber kein Absturz.
            _log.Write("Letztes Diktat: Zwischenablage belegt");
            _overlay.ShowNotice(NoticeKind.Warning, "Die Zwischenablage ist gerade von einem anderen Programm belegt. Bitte versuche es noch einmal.",
                null, DictationMessages.ActionLabel(PreviewAction.Copy), CopyLastDictation);
        }
    }

    /// <summary>
    /// Does nothing without a last dictation, so no notice appears for an empty discard.
    /// </summary>
    private void OnDiscardLast()
    {
        if (_disposed || !_controller.HasLastDictation)
        {
            return;
        }
        _controller.DiscardLastDictation();
        _log.Write("Letztes Diktat: verworfen");
        _overlay.ShowNotice(NoticeKind.Info, "Letztes Diktat verworfen.", TimeSpan.FromSeconds(1.6));
    }

    /// <summary>
    /// Starts the local backend with the configured port and LAN flag. In account mode there is
    /// nothing to start, and disposal during the start is swallowed.
    /// </summary>
    public async Task RestartBackendAsync()
    {
        if (AccountMode)
        {
            return;
        }
        try
        {
            await Backend.StartAsync(_settings.Port, _settings.LanEnabled);
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// async void event handler. Logs and raises the failure notice only on a real state change,
    /// but refreshes the display and kicks the queue on every event.
    /// </summary>
    private async void OnBackendChanged()
    {
        var state = Backend.State;
        if (state != _lastBackendState)
        {
            _lastBackendState = state;
            _log.Write($"Backend: {state}{(state == BackendState.Running ? $" (Port {Backend.Port})" : "")}");
            if (state == BackendState.Failed)
            {
                _overlay.ShowNotice(NoticeKind.Error, "Das Backend läuft nicht. Details stehen in den Einstellungen.");
            }
        }
        UpdateQuickAccess();
        if (state == BackendState.Running)
        {
            _pending.Kick(false);
        }
        // Each Running event fetches status with a 10-second timeout. The provider mode read here
        // drives the test-mode badge.
        if (state == BackendState.Running && Backend.Client is { } client)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var status = await client.GetStatusAsync(timeout.Token);
                _providerMode = status.ProviderMode;
                _log.Write($"Backend-Betriebsart: {status.ProviderMode}, Schlüssel hinterlegt: {(status.OpenAiKeyConfigured ? "ja" : "nein")}");
            }
            catch (Exception error) when (error is BackendException or OperationCanceledException or ObjectDisposedException)
            {
                _log.Error("Statusabruf", error);
            }
        }
    }

    /// <summary>
    /// The machine state, the latched push-to-talk state, focus, microphone and the enabled flag
    /// are combined into one quick-access state.
    /// </summary>
    private QuickAccessState CurrentQuickAccessState()
    {
        var state = _controller.Machine.State;
        // Push-to-talk only counts as latched while a recording exists, the hook is installed, and
        // the recording is latched.
        var latched = state == DictationState.Recording
            && _keyboard.IsInstalled
            && _pushToTalk.State == PushToTalkState.AufnahmeEingerastet;
        return QuickAccess.Evaluate(new QuickAccessInput(
            _settings.Enabled,
            state,
            latched,
            _focus.Current,
            _microphone));
    }

    /// <summary>
    /// Refreshes the floating icon and the tray from one evaluated state. Repeating the last
    /// dictation needs a writable external target and a microphone that is not missing.
    /// </summary>
    private void UpdateQuickAccess()
    {
        if (_disposed)
        {
            return;
        }
        var state = CurrentQuickAccessState();
        var dictation = _controller.Machine.State;
        _floating.SetState(state);
        var textTargetReady = _focus.LastExternal == FocusTargetKind.Writable;
        _tray.Update(state, dictation, canRepeat: textTargetReady && _microphone != MicrophoneStatus.Missing, Tooltip(state, dictation));
    }

    /// <summary>
    /// The first matching case wins: off or error, preview, missing sign-in, local backend failed
    /// or starting, activation not ready, ready, then the generic state text.
    /// </summary>
    private string Tooltip(QuickAccessState state, DictationState dictation)
    {
        if (state is QuickAccessState.Aus or QuickAccessState.Fehler)
        {
            return "Soter – " + QuickAccess.Text(state);
        }
        if (dictation == DictationState.Preview)
        {
            return "Soter – Text wartet in der Vorschau";
        }
        if (AccountMode)
        {
            if (SignInMissing)
            {
                return "Soter – nicht angemeldet (Konto / Minuten öffnen)";
            }
        }
        else
        {
            if (Backend.State == BackendState.Failed)
            {
                return "Soter – Backend-Fehler (Einstellungen öffnen)";
            }
            if (Backend.State != BackendState.Running)
            {
                return "Soter – Backend wird gestartet";
            }
        }
        if (!ActivationReady)
        {
            return HoldMode
                ? "Soter – Strg + Windows ist nicht verfügbar (Einstellungen öffnen)"
                : "Soter – Tastenkombination ist belegt (Einstellungen öffnen)";
        }
        if (state == QuickAccessState.Bereit)
        {
            return "Soter – bereit: " + (HoldMode ? "Strg + Windows halten" : UiText.DisplayHotkey(_settings.Hotkey));
        }
        return "Soter – " + QuickAccess.Text(state);
    }

    public void ShowSettings()
    {
        ShowSettings(null);
    }

    /// <summary>
    /// A single settings window. An open one is restored, optionally switched to a section and
    /// activated.
    /// </summary>
    private void ShowSettings(SettingsSection? section)
    {
        if (_disposed)
        {
            return;
        }
        if (_settingsWindow is not null)
        {
            if (_settingsWindow.WindowState == WindowState.Minimized)
            {
                _settingsWindow.WindowState = WindowState.Normal;
            }
            if (section is { } selected)
            {
                _settingsWindow.ShowSection(selected);
            }
            _settingsWindow.Activate();
            return;
        }
        _settingsWindow = new SettingsWindow(this);
        if (section is { } selectedSection)
        {
            _settingsWindow.ShowSection(selectedSection);
        }
        // The field is cleared on close, so the next call creates a new window.
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    /// <summary>
    /// Central path for every settings change. It normalizes, saves, then re-applies activation,
    /// the cancel key, the bar size and the quick-access display.
    /// </summary>
    public void UpdateSettings(ClientSettings updated)
    {
        var previousMicrophone = _settings.Microphone;
        _settings = updated.Normalize();
        // A failed save keeps the new values in memory, so the app keeps running with them.
        try
        {
            _settings.Save(DataDirectory);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Die Werte gelten bis zum Beenden; die Anwendung läuft weiter.
            _log.Error("Einstellungen speichern", error);
            _overlay.ShowNotice(NoticeKind.Error, "Die Einstellungen konnten nicht gespeichert werden. Sie gelten nur bis zum Beenden.");
        }
        // Choosing another microphone clears a faulted status, so the next recording can try the
        // new device.
        if (_settings.Microphone != previousMicrophone && _microphone == MicrophoneStatus.Faulted)
        {
            SetMicrophone(MicrophoneStatus.Available);
        }
        ApplyActivation();
        ApplyCancelKey();
        _overlay.SetSize(_settings.BarSize);
        UpdateQuickAccess();
    }

    /// <summary>
    /// A hotkey that does not parse counts as not registered. _appliedHotkey is set either way, so
    /// ApplyActivation does not retry the same string on every update.
    /// </summary>
    private void RegisterCurrentHotkey()
    {
        HotkeyRegistered = Core.Client.Hotkey.TryParse(_settings.Hotkey, out var hotkey) && _hotkeys.RegisterToggle(hotkey);
        _appliedHotkey = _settings.Hotkey;
        _log.Write(HotkeyRegistered ? "Hotkey registriert: " + _settings.Hotkey : "Hotkey belegt: " + _settings.Hotkey);
    }

    /// <summary>
    /// Registration is attempted before anything is saved. On failure the previous hotkey stays
    /// registered.
    /// </summary>
    public bool TryChangeHotkey(Core.Client.Hotkey hotkey)
    {
        // Greift die neue Taste nicht, ist die alte geblieben und nichts gespeichert.
        if (!_hotkeys.RegisterToggle(hotkey))
        {
            return false;
        }
        // These fields are set before UpdateSettings, so ApplyActivation sees the new hotkey as
        // already applied and does not register it a second time.
        HotkeyRegistered = true;
        _hotkeySuspended = false;
        _appliedHotkey = hotkey.ToString();
        UpdateSettings(_settings with { Hotkey = hotkey.ToString() });
        _log.Write("Hotkey registriert: " + _settings.Hotkey);
        return true;
    }

    /// <summary>
    /// Frees the toggle hotkey while a new one is captured. Clearing _appliedHotkey forces
    /// registration on resume.
    /// </summary>
    public void SuspendHotkey()
    {
        _hotkeySuspended = true;
        _hotkeys.UnregisterToggle();
        _appliedHotkey = null;
    }

    /// <summary>
    /// Clears the suspension and lets ApplyActivation register the configured hotkey again in
    /// hotkey mode.
    /// </summary>
    public void ResumeHotkey()
    {
        _hotkeySuspended = false;
        ApplyActivation();
        UpdateQuickAccess();
    }

    public bool Autostart
    {
        get
        {
            // Autostart counts as on when the value exists as a non-empty string. Its content is
            // not checked.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunValue) is string value && value.Length > 0;
        }
        set
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RunKey);
                // Writes the quoted process path followed by the autostart argument. Turning it
                // off, or an unknown process path, deletes the value, and a missing value is no
                // error.
                if (value && Environment.ProcessPath is { } path)
                {
                    key.SetValue(RunValue, $"\"{path}\" {AutostartArgument}");
                }
                else
                {
                    key.DeleteValue(RunValue, throwOnMissingValue: false);
                }
            }
            catch (Exception error) when (error is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                // Registry failures are logged only, and the setter returns normally.
                _log.Error("Autostart", error);
            }
        }
    }

    /// <summary>
    /// Logs the exception and shows a generic notice unless the app is already disposed.
    /// </summary>
    public void ReportUnexpectedError(Exception exception)
    {
        _log.Error("Unerwartet", exception);
        if (!_disposed)
        {
            _overlay.ShowNotice(NoticeKind.Error, "Es ist ein unerwarteter Fehler aufgetreten. Es wurde nichts eingefügt.");
        }
    }

    public void Exit()
    {
        if (_disposed)
        {
            return;
        }
        _log.Write("Beenden");
        // Dispose runs before Shutdown, so the hooks, the tray and the windows are gone before the
        // dispatcher stops.
        Dispose();
        _application.Shutdown();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Vor jeder Abmeldung der Ereignisse: der Abbruch kann die Warteschlange noch
        // ändern.
        _controller.Shutdown();
        // From here on OnUi drops queued actions. Event handlers are detached before the owned
        // components are disposed.
        _disposed = true;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
        _pending.Dispose();
        _keyboard.Dispose();
        _focus.Dispose();
        _microphoneTimer.Stop();
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _hotkeys.Dispose();
        _tray.Dispose();
        _tracker.Dispose();
        _inserter.Dispose();
        _settingsWindow?.Close();
        _signInWindow?.Close();
        _accountWindow?.Close();
        _preview?.CloseSilently();
        _floating.Close();
        _overlay.Close();
        (_recorder as IDisposable)?.Dispose();
        // The backend host, the account client and the message window are disposed last, after
        // every component that uses them.
        Backend.Dispose();
        _account?.Dispose();
        _messages.Dispose();
    }
}
