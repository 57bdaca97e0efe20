/*
 * Code-behind for the settings window. It fills the choice lists from fixed tag values, loads the
 * host's settings into the controls, and writes each edit back to the host as a copied settings
 * record. The window also talks to the local backend for key storage, status, phone pairing and
 * device lists, and it captures new hotkeys from key presses. Changes made by loading code are
 * kept from echoing back as edits by the _loading flag. In account mode the local backend parts
 * are hidden and never queried. Cleanup in OnClosed undoes the event subscription, the timer and
 * any hotkey capture.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Diktiergeraet.Core.Client;
using Diktiergeraet.Core.Session;
using Diktiergeraet.Contracts;
using Diktiergeraet.Windows.Audio;
using Diktiergeraet.Windows.Backend;
using QRCoder;

namespace Diktiergeraet.Windows.UI;

/// <summary>Einstellungsfenster: ein Programm, klare Bereiche, Deutsch ohne Fachausdrücke.</summary>
internal partial class SettingsWindow : Window
{
    /// <summary>
    /// Source of settings, backend, hotkey registration and server switching; every edit in this
    /// window goes through it.
    /// </summary>
    private readonly ISettingsHost _host;
    /// <summary>
    /// Ticks once per second while a pairing code is shown, driving the countdown and the periodic
    /// device refresh.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _pairTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1),
    };
    /// <summary>
    /// Expiry of the pairing code currently shown, compared against UtcNow on each timer tick.
    /// </summary>
    private DateTimeOffset _pairExpires;
    /// <summary>
    /// True while controls are filled from code, so change handlers ignore the events this raises
    /// and do not write half-loaded values back.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True between pressing "Ändern" and either accepting a combination or cancelling; while set,
    /// the host's hotkey is suspended.
    /// </summary>
    private bool _capturingHotkey;
    /// <summary>
    /// Fixed culture for minute counts and dates, so formatting does not depend on the user's
    /// regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo German =
        System.Globalization.CultureInfo.GetCultureInfo("de-AT");

    public SettingsWindow(ISettingsHost host)
    {
        // Set around InitializeComponent because XAML setup can raise Checked and change events
        // before _host is assigned; the handlers return early while this is true.
        _loading = true;
        InitializeComponent();
        _loading = false;
        _host = host;
        Theme.Attach(this);
        // Each tick recomputes the remaining time rather than counting down a stored value.
        _pairTimer.Tick += (_, _) => UpdatePairCountdown();
        // Shows three version parts, for example 1.4.2; "?" appears if the assembly has no
        // version.
        VersionText.Text = "Version " +
            (System.Reflection.Assembly.GetExecutingAssembly()
                 .GetName().Version?.ToString(3) ?? "?");

        // The welcome banner appears only until first run is marked complete; the key hint is
        // added only outside account mode, where a key is stored locally.
        if (!host.Settings.FirstRunCompleted)
        {
            WelcomeText.Text = "Willkommen bei Soter! Wie das Diktieren geht, steht unter „Hilfe“." +
                (host.Endpoint.IsAccountMode
                    ? ""
                    : " Für echte Spracherkennung zuerst hier den OpenAI-Schlüssel speichern.");
            WelcomePanel.Visibility = Visibility.Visible;
        }

        // Each item carries its enum value in Tag; Select and OnSettingChanged match on these
        // tags, so the text can change freely but the tags must stay distinct.
        AddItem(ActivationBox, "Strg + Windows halten (Leertaste rastet ein)", ActivationMode.HoldCtrlWin);
        AddItem(ActivationBox, "Tastenkombination (starten und abschließen)", ActivationMode.Hotkey);
        AddItem(LatchBox, "Leertaste", LatchKey.Space);
        AddItem(LatchBox, "Umschalttaste", LatchKey.Shift);
        AddItem(LatchBox, "Aus – nicht einrasten", LatchKey.None);
        AddItem(ModeBox, "Automatisch – je nach Programm", ModeOverride.Auto);
        AddItem(ModeBox, "Privat – locker, Dialekt bleibt erhalten", ModeOverride.Private);
        AddItem(ModeBox, "Geschäftlich – Standarddeutsch", ModeOverride.Business);
        AddItem(ModeBox, "Technisch – Fachbegriffe und Aufgaben", ModeOverride.Technical);
        AddItem(ModeBox, "Wortgetreu – möglichst unverändert", ModeOverride.Literal);
        AddItem(InsertMethodBox, "Geschützte Zwischenablage (empfohlen)", InsertMethod.Clipboard);
        AddItem(InsertMethodBox, "Einzeilige Texte direkt tippen, ohne Zwischenablage", InsertMethod.TypeSingleLine);
        AddItem(BarSizeBox, "Kompakt", BarSize.Compact);
        AddItem(BarSizeBox, "Normal", BarSize.Normal);

        // Settings load before the mode panels and the page are shown so the controls already hold
        // stored values when they become visible.
        LoadSettings();
        ShowOperatingMode();
        ShowPage();
        // Subscribed here and removed in OnClosed; otherwise the backend would keep calling into a
        // closed window.
        _host.Backend.Changed += OnBackendChanged;
        // Backend calls wait until the window is loaded; RefreshAllAsync returns at once in
        // account mode.
        Loaded += async (_, _) => await RefreshAllAsync();
    }

    /// <summary>Öffnet direkt einen bestimmten Bereich (Minuten, Anleitung, …).</summary>
    public void ShowSection(SettingsSection section)
    {
        (section switch
        {
            SettingsSection.Minutes => NavMinutes,
            SettingsSection.Behavior => NavBehavior,
            SettingsSection.Keys => NavKeys,
            SettingsSection.Help => NavHelp,
            SettingsSection.About => NavAbout,
            _ => NavAccount,
        }).IsChecked = true;
    }

    /// <summary>
    /// Skipped while loading, because checking the initial nav button inside InitializeComponent
    /// would run ShowPage before _host exists.
    /// </summary>
    private void OnNavChecked(object sender, RoutedEventArgs e)
    {
        if (!_loading)
        {
            // ShowSection only checks a radio button; the visible page follows from this handler
            // reading IsChecked.
            ShowPage();
        }
    }

    /// <summary>Jeder Bereich ist ein eigener Bildschirm; nur der gewählte ist zu sehen.</summary>
    private void ShowPage()
    {
        // Leaving a page ends any hotkey capture first, so the host's hotkey is not left suspended
        // behind an invisible page.
        EndHotkeyCapture();
        // Each nav button is paired with exactly one page; a new section needs an entry here or
        // its page never becomes visible.
        foreach (var (nav, page) in new (RadioButton, StackPanel)[]
        {
            (NavAccount, PageAccount), (NavMinutes, PageMinutes),
            (NavBehavior, PageBehavior), (NavKeys, PageKeys),
            (NavHelp, PageHelp), (NavAbout, PageAbout),
        })
        {
            page.Visibility = nav.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }
        // Pages share one scroller, so it is reset to avoid opening a new page at the old page's
        // scroll offset.
        PageScroller.ScrollToTop();
    }

    /// <summary>
    /// Opens the account view, the same action as OnAccountClick.
    /// </summary>
    private void OnInviteClick(object sender, RoutedEventArgs e) => _host.ShowAccount();

    /// <summary>Fehler im Hellmodus gut und im Dunkelmodus passend lesbar färben.</summary>
    private static void SetTone(TextBlock text, bool error) =>
        text.SetResourceReference(TextBlock.ForegroundProperty, error ? "Danger" : "WindowText");

    /// <summary>Was soll die Einstellungsseite anzeigen: Server, Schlüssel und Handykopplung?</summary>
    private void ShowOperatingMode()
    {
        // Read once; the panels below are toggled in pairs so that each area shows exactly one of
        // its account or local variants.
        var account = _host.Endpoint.IsAccountMode;

        // OpenAI-Schlüssel, eigenes Backend, Handykopplung und Netzfreigabe gibt es im
        // Serverbetrieb nicht – deshalb verschwinden sie dort.
        AccountModePanel.Visibility = account ? Visibility.Visible : Visibility.Collapsed;
        LocalPanel.Visibility = account ? Visibility.Collapsed : Visibility.Visible;
        PhonePanel.Visibility = account ? Visibility.Collapsed : Visibility.Visible;
        MinutesLocalPanel.Visibility = account ? Visibility.Collapsed : Visibility.Visible;
        MinutesAccountPanel.Visibility = account ? Visibility.Visible : Visibility.Collapsed;
        InviteLink.Visibility = account ? Visibility.Visible : Visibility.Collapsed;

        AccountModeText.Text = "Das Programm arbeitet mit einem Dienst im Serverbetrieb. Einen OpenAI-Schlüssel, "
            + "das eigene Backend, die Handykopplung und die Netzfreigabe gibt es in dieser Betriebsart nicht – "
            + "das Handy meldet sich mit demselben Konto selbst an. Name, Minutenguthaben und Geräte stehen in der Kontoansicht.";

        // Shows the stored values, which may differ from the effective endpoint when an
        // environment variable or the package preset applies.
        ServerUrlBox.Text = _host.Settings.ServerUrl;
        ServerCertBox.Text = _host.Settings.ServerCertSha256;
        // Precedence of the hint: an environment override is reported first, then a package
        // preset, otherwise the status line stays empty.
        ShowServerStatus(_host.ServerFromEnvironment
            ? "Hinweis: Die Serveradresse wird derzeit durch die Umgebungsvariable DICTATION_SERVER_URL vorgegeben; sie hat Vorrang vor den Angaben hier."
            : _host.ServerFromPackage
                ? $"Dieses Paket ist auf den Dienst {_host.Endpoint.Url} voreingestellt. "
                    + "Eine Adresse, die du hier einträgst, hat Vorrang. Für den Betrieb am eigenen PC ohne Konto "
                    + "gibt es das Paket ohne Voreinstellung."
                : "",
            error: false);
    }

    /// <summary>
    /// The tag is what gets stored; the visible text is only for display.
    /// </summary>
    private static void AddItem(ComboBox box, string text, object tag) =>
        box.Items.Add(new ComboBoxItem { Content = text, Tag = tag });

    /// <summary>
    /// Selects the item whose Tag equals the stored value, using Equals so boxed enums and strings
    /// compare by value.
    /// </summary>
    private static void Select(ComboBox box, object tag)
    {
        foreach (ComboBoxItem item in box.Items)
        {
            if (Equals(item.Tag, tag))
            {
                box.SelectedItem = item;
                return;
            }
        }

        // Falls back to the first item when no tag matches, for example an enum value no longer
        // offered in the list.
        box.SelectedIndex = 0;
    }

    private void LoadSettings()
    {
        // Everything below sets control values; the flag keeps OnSettingChanged from saving each
        // intermediate state.
        _loading = true;
        try
        {
            var settings = _host.Settings;
            Select(ActivationBox, settings.Activation);
            Select(LatchBox, settings.LatchKey);
            FloatingIconBox.IsChecked = settings.ShowFloatingIcon;
            MaskWindowsKeyBox.IsChecked = settings.MaskWindowsKey;
            ShowActivation();
            // Rebuilt on every load so unplugged or newly connected devices are reflected.
            MicrophoneBox.Items.Clear();
            // Ohne Eintrag ist das Standardgerät von Windows gemeint; ein abweichend gewähltes
            // Mikrofon bleibt auch dann zu sehen, wenn es gerade nicht angeschlossen ist.
            AddItem(MicrophoneBox, "Standardgerät von Windows", "");
            var connected = MicrophoneRecorder.DeviceNames();
            // Distinct keeps two devices with the same name from producing duplicate items, which
            // would make Select ambiguous.
            foreach (var name in connected.Distinct())
            {
                AddItem(MicrophoneBox, name, name);
            }
            // A stored but missing device is listed with a suffix in its text while its tag stays
            // the raw name, so saving again keeps the stored name unchanged.
            if (settings.Microphone.Length > 0 && !connected.Contains(settings.Microphone))
            {
                AddItem(MicrophoneBox, settings.Microphone + " (nicht angeschlossen)", settings.Microphone);
            }
            Select(MicrophoneBox, settings.Microphone);
            Select(ModeBox, settings.Mode);
            Select(InsertMethodBox, settings.InsertMethod);
            Select(BarSizeBox, settings.BarSize);
            RefocusBox.IsChecked = settings.RefocusOriginalTarget;
            EscapeBox.IsChecked = settings.EscapeCancels;
            TerminalDictationBox.IsChecked = settings.AllowDictationInTerminal;
            TerminalBox.IsChecked = settings.AllowMultilineInTerminal;
            // The multiline option only matters when terminal dictation is allowed, so it is
            // disabled otherwise; OnSettingChanged keeps this in step.
            TerminalBox.IsEnabled = settings.AllowDictationInTerminal;
            ShowCompatibleApps();
            LanBox.IsChecked = settings.LanEnabled;
            AutostartBox.IsChecked = _host.Autostart;
            FooterText.Text = $"Datenordner: {_host.DataDirectory}"
                + (_host.TestAudio ? "\nTestaudio ist aktiv: Statt des Mikrofons wird eine Testdatei verwendet." : "");
        }
        finally
        {
            // Cleared in finally so an exception while loading does not leave every change handler
            // permanently ignored.
            _loading = false;
        }
    }

    /// <summary>
    /// Reads the saved settings, not the combo boxes, so it must run after the host has been
    /// updated.
    /// </summary>
    private void ShowActivation()
    {
        var settings = _host.Settings;
        // Only two activation modes exist here; anything other than HoldCtrlWin is treated as the
        // hotkey mode.
        var hold = settings.Activation == ActivationMode.HoldCtrlWin;
        // Latch text is empty for LatchKey.None, which drops the latch sentence from the hint
        // below.
        var latchText = settings.LatchKey switch
        {
            LatchKey.Space => "Die Leertaste rastet die Aufnahme währenddessen ein",
            LatchKey.Shift => "Die Umschalttaste rastet die Aufnahme währenddessen ein",
            _ => "",
        };
        IntroText.Text = hold
            ? "Cursor in ein Textfeld setzen, Strg + Windows gedrückt halten, sprechen, loslassen – der Text wird eingefügt."
            : "Cursor in ein Textfeld setzen, Tastenkombination drücken, sprechen, mit ✓ oder derselben Tastenkombination abschließen.";
        ActivationHint.Text = hold
            ? "Strg + Windows gedrückt halten startet die Aufnahme, Loslassen schließt sie ab (wie ✓). "
              + "Kurzes Antippen fügt nichts ein. "
              + (latchText.Length > 0
                  ? $"{latchText}; dann mit ✓ oder erneut Strg + Windows abschließen. "
                  : "")
              + "Der Text wird am Cursor eingefügt; die Eingabetaste wird nie gedrückt und nichts wird abgeschickt. "
              + "Der bisherige Inhalt der Zwischenablage bleibt erhalten. "
              + "Beobachtet werden dafür nur Strg, die Windows-Taste und die Einrasttaste – es werden keine Tasten "
              + "gespeichert, protokolliert oder übertragen, und nur solange Soter eingeschaltet ist."
            : "Die Tastenkombination startet die Aufnahme und schließt sie wieder ab (wie ✓). "
              + "Der Text wird am Cursor eingefügt; die Eingabetaste wird nie gedrückt und nichts wird abgeschickt. "
              + "Der bisherige Inhalt der Zwischenablage bleibt erhalten.";
        // Latch and Windows-key masking apply only to the hold mode, the hotkey controls only to
        // the hotkey mode.
        LatchBox.IsEnabled = hold;
        MaskWindowsKeyBox.IsEnabled = hold;
        HotkeyBox.IsEnabled = !hold;
        HotkeyButton.IsEnabled = !hold;
        ShowHotkey();
    }

    /// <summary>
    /// Shows the stored hotkey and one of three status messages: a hold-mode hook failure, an Alt
    /// hint for a registered hotkey, or a warning that registration failed.
    /// </summary>
    private void ShowHotkey()
    {
        HotkeyBox.Text = UiText.DisplayHotkey(_host.Settings.Hotkey);
        if (_host.Settings.Activation == ActivationMode.HoldCtrlWin)
        {
            // A hook failure is reported only while dictation is enabled; while disabled no hook
            // is expected.
            var problem = _host.Settings.Enabled && !_host.KeyboardHookReady;
            SetTone(HotkeyStatusText, problem);
            HotkeyStatusText.Text = problem
                ? "Strg + Windows konnte nicht eingerichtet werden. Bitte oben die Bedienung „Tastenkombination“ wählen."
                : "";
        }
        else if (_host.HotkeyRegistered)
        {
            SetTone(HotkeyStatusText, false);
            // The Alt hint appears only when the stored text parses and contains Alt; an
            // unparsable hotkey shows no hint.
            HotkeyStatusText.Text = Hotkey.TryParse(_host.Settings.Hotkey, out var parsed) && parsed.UsesAlt
                ? "Hinweis: Bei Kombinationen mit Alt öffnen manche Programme ihr Menü. "
                + "Dann wird nicht eingefügt, sondern die Vorschau gezeigt. Empfohlen ist eine Kombination ohne Alt."
                : "";
        }
        else
        {
            SetTone(HotkeyStatusText, true);
            HotkeyStatusText.Text = "Diese Tastenkombination ist bereits von Windows oder einem anderen Programm "
                + "belegt. Bitte mit „Ändern“ eine andere wählen.";
        }
    }

    /// <summary>
    /// The event may arrive from a non-UI thread; BeginInvoke runs the refresh on this window's
    /// dispatcher.
    /// </summary>
    private void OnBackendChanged() => Dispatcher.BeginInvoke(async () => await RefreshAllAsync());

    /// <summary>
    /// Reloads backend status and then the device list; both run in sequence on the UI thread.
    /// </summary>
    private async Task RefreshAllAsync()
    {
        // Im Serverbetrieb gibt es kein eigenes Backend und keinen OpenAI-Schlüssel, der hier
        // verwaltet würde; Minutenguthaben und Geräte stehen in der Kontoansicht.
        if (_host.Endpoint.IsAccountMode)
        {
            return;
        }

        // Status comes first so its text reflects the backend before any device list error could
        // be reported.
        await RefreshStatusAsync();
        await RefreshDevicesAsync();
    }

    /// <summary>
    /// Writes the backend state, then queries the running backend for provider, model and usage
    /// details with a ten-second limit.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        var backend = _host.Backend;
        // This text is replaced by ApplyStatus when the status request succeeds, adding whether
        // the network is reachable.
        BackendText.Text = backend.State switch
        {
            BackendState.Starting => "wird gestartet …",
            BackendState.Running => $"läuft auf diesem PC (Port {backend.Port})",
            BackendState.Failed => "Fehler: " + backend.Error,
            _ => "angehalten",
        };
        var client = backend.Client;
        // Without a client no request is possible, so the detail fields show a dash instead of
        // stale values.
        if (client is null)
        {
            ProviderText.Text = ModelsText.Text = UsageText.Text = "–";
            return;
        }

        try
        {
            // The token source cancels after ten seconds; a hung request then ends as
            // OperationCanceledException in the filter below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var status = await client.GetStatusAsync(timeout.Token);
            ApplyStatus(status);
        }
        catch (Exception e) when (e is BackendException or OperationCanceledException or ObjectDisposedException)
        {
            // Backend errors carry their own message; timeouts and a client disposed during a
            // restart get one generic message.
            ProviderText.Text = e is BackendException ? e.Message : "Das Backend antwortet nicht.";
        }
    }

    /// <summary>
    /// Fills all status fields from one response; also called after key changes, whose responses
    /// carry the same status.
    /// </summary>
    private void ApplyStatus(ServiceStatusResponse status)
    {
        BackendText.Text = $"läuft auf diesem PC (Port {_host.Backend.Port})"
            + (status.LanEnabled
                ? ", zusätzlich im Heimnetz erreichbar"
                : ", nur von diesem PC aus erreichbar");
        // The provider line has three cases: "mock" wins regardless of key state, then whether a
        // key is stored.
        ProviderText.Text = status.ProviderMode == "mock"
            ? "Testmodus ohne OpenAI – es wird ein fester Beispieltext geliefert, keine echte Spracherkennung"
            : status.OpenAiKeyConfigured
                ? "OpenAI – Schlüssel ist hinterlegt"
                : "OpenAI – es ist noch kein Schlüssel hinterlegt; Diktate schlagen fehl, bis er gespeichert ist";
        ModelsText.Text = $"Erkennung: {status.TranscriptionModel} · Formatierung: {status.FormatModel}";
        // Example: 3.25 minutes used of a 60-minute limit shows "3,3 von 60 Minuten" with the
        // Austrian decimal comma.
        UsageText.Text = $"{status.AudioMinutesUsedToday.ToString("0.0", German)} von "
            + $"{status.AudioMinutesDailyLimit.ToString("0", German)} Minuten (Tagesgrenze)";
        // Deleting is only offered while a key is actually stored.
        KeyDeleteButton.IsEnabled = status.OpenAiKeyConfigured;
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e) => await RefreshAllAsync();

    private async void OnRestartBackendClick(object sender, RoutedEventArgs e) =>
        await _host.RestartBackendAsync();

    /// <summary>
    /// Sets colour before text so a new message never appears in the previous message's colour.
    /// </summary>
    private void ShowKeyStatus(string text, bool error)
    {
        SetTone(KeyStatusText, error);
        KeyStatusText.Text = text;
    }

    /// <summary>Führt einen Backend-Aufruf aus und zeigt Fehler verständlich im Einstellungsfenster an.</summary>
    private async Task CallBackendAsync(Func<BackendClient, CancellationToken, Task> action, Action<string> showError)
    {
        var client = _host.Backend.Client;
        // The client is read once; if the backend is stopped, the action is not run and the user
        // is pointed to the account page.
        if (client is null)
        {
            showError("Das Backend läuft nicht. Bitte im Bereich „Konto“ den Status prüfen.");
            return;
        }

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // The action receives the token so the timeout reaches the actual HTTP call.
            await action(client, timeout.Token);
        }
        catch (BackendException e)
        {
            // Backend messages are shown as they are; they are written for the user.
            showError(e.Message);
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException)
        {
            showError("Das Backend hat nicht rechtzeitig geantwortet.");
        }
    }

    private async void OnKeySaveClick(object sender, RoutedEventArgs e)
    {
        // Surrounding whitespace from pasting is removed; a key that is only whitespace counts as
        // empty.
        var key = KeyBox.Password.Trim();
        if (key.Length == 0)
        {
            ShowKeyStatus("Bitte zuerst den Schlüssel in das Feld einfügen.", error: true);
            return;
        }

        // Disabled during the call to prevent a second save while the first is in flight.
        KeySaveButton.IsEnabled = false;
        await CallBackendAsync(async (client, token) =>
        {
            var status = await client.StoreOpenAiKeyAsync(key, token);
            // The password box is cleared only after the backend accepted the key, so a failed
            // save leaves the input for another try.
            KeyBox.Clear();
            ApplyStatus(status);
            ShowKeyStatus("Gespeichert. Mit „Prüfen“ lässt sich testen, ob OpenAI den Schlüssel annimmt (kostet nichts).",
                error: false);
        }, message => ShowKeyStatus(message, error: true));
        // Re-enabled after success and after handled failures alike, since CallBackendAsync
        // catches those.
        KeySaveButton.IsEnabled = true;
    }

    private async void OnKeyCheckClick(object sender, RoutedEventArgs e)
    {
        KeyCheckButton.IsEnabled = false;
        // Shown before the call so slow checks give visible feedback.
        ShowKeyStatus("Wird geprüft …", error: false);
        await CallBackendAsync(async (client, token) =>
        {
            var result = await client.CheckOpenAiKeyAsync(token);
            // Only the results "OK" and "MOCK" are shown in the normal tone; any other result is
            // coloured as an error.
            ShowKeyStatus(result.Message, error: result.Result is not ("OK" or "MOCK"));
        }, message => ShowKeyStatus(message, error: true));
        KeyCheckButton.IsEnabled = true;
    }

    private async void OnKeyDeleteClick(object sender, RoutedEventArgs e)
    {
        // Defaults to No so pressing Enter does not delete the key.
        var answer = MessageBox.Show(this, "Den gespeicherten OpenAI-Schlüssel von diesem PC löschen?",
            "Soter", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        await CallBackendAsync(async (client, token) =>
        {
            // The delete response is a full status, so ApplyStatus also disables the delete button
            // again.
            ApplyStatus(await client.DeleteOpenAiKeyAsync(token));
            ShowKeyStatus("Der Schlüssel wurde gelöscht.", error: false);
        }, message => ShowKeyStatus(message, error: true));
    }

    /// <summary>
    /// Shared handler for all behaviour controls; it always writes the complete set of these
    /// fields, not only the one that changed.
    /// </summary>
    private void OnSettingChanged(object sender, RoutedEventArgs e)
    {
        // Ignored during loading, when the controls still hold a mix of old and new values.
        if (_loading)
        {
            return;
        }
        // The record is copied with all fields taken from the controls; a missing selection falls
        // back to a fixed default, for example HoldCtrlWin for activation.
        _host.UpdateSettings(_host.Settings with
        {
            Activation = (ActivationBox.SelectedItem as ComboBoxItem)?.Tag is ActivationMode activation
                ? activation
                : ActivationMode.HoldCtrlWin,
            LatchKey = (LatchBox.SelectedItem as ComboBoxItem)?.Tag is LatchKey latch ? latch : LatchKey.Space,
            ShowFloatingIcon = FloatingIconBox.IsChecked == true,
            MaskWindowsKey = MaskWindowsKeyBox.IsChecked == true,
            Mode = (ModeBox.SelectedItem as ComboBoxItem)?.Tag is ModeOverride mode ? mode : ModeOverride.Auto,
            Microphone = (MicrophoneBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "",
            InsertMethod = (InsertMethodBox.SelectedItem as ComboBoxItem)?.Tag is InsertMethod insertMethod
                ? insertMethod
                : InsertMethod.Clipboard,
            BarSize = (BarSizeBox.SelectedItem as ComboBoxItem)?.Tag is BarSize barSize
                ? barSize
                : BarSize.Normal,
            RefocusOriginalTarget = RefocusBox.IsChecked == true,
            EscapeCancels = EscapeBox.IsChecked == true,
            AllowDictationInTerminal = TerminalDictationBox.IsChecked == true,
            AllowMultilineInTerminal = TerminalBox.IsChecked == true,
        });
        // Kept in step with the checkbox here, mirroring what LoadSettings does from stored
        // settings.
        TerminalBox.IsEnabled = TerminalDictationBox.IsChecked == true;
        // Called after UpdateSettings because ShowActivation reads the host's settings, not the
        // boxes.
        ShowActivation();
    }

    /// <summary>Im Browser oder Terminal überall diktieren – aber nur in freigegebenen Anwendungen.</summary>
    private void ShowCompatibleApps()
    {
        // Rebuilds the whole list from the stored string on each call; each row's remove button
        // carries the app name in Tag.
        var apps = CompatibleApps.Parse(_host.Settings.CompatibleApps);
        CompatibleAppsPanel.Children.Clear();
        CompatibleAppsEmptyText.Visibility = apps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var app in apps)
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var remove = new Button
            {
                Content = "Entfernen", Padding = new Thickness(10, 3, 10, 3),
                VerticalAlignment = VerticalAlignment.Center, Tag = app,
            };
            // Screen readers announce which app the button removes, since every button shows the
            // same text.
            System.Windows.Automation.AutomationProperties.SetName(remove, $"Freigabe entfernen: {app}");
            remove.Click += OnRemoveAppClick;
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(new TextBlock { Text = app, VerticalAlignment = VerticalAlignment.Center });
            CompatibleAppsPanel.Children.Add(row);
        }

        // Ist das aktive Programm eine andere App, wo kein Textfeld erkannt wurde, gibt es die
        // Freigabe hier auf einen Klick – ohne den Prozessnamen abtippen zu müssen.
        var last = CompatibleApps.NormalizeName(_host.LastUnrecognizedApp);
        // Offered only for a non-empty name that is not yet listed and while fewer than 20 apps
        // are listed; with 20 entries the offer disappears.
        var offerable = last.Length > 0
            && !apps.Contains(last)
            && apps.Count < 20;
        AllowAppPanel.Visibility = offerable ? Visibility.Visible : Visibility.Collapsed;
        // The name travels in the button's Tag to OnAllowAppClick; it is set even when hidden.
        AllowAppButton.Tag = last;
        AllowAppText.Text = offerable ? "Zuletzt kein Textfeld erkannt in: " + last : "";
    }

    private void OnAllowAppClick(object sender, RoutedEventArgs e)
    {
        // An empty tag is ignored, so a click can never add a blank app name.
        if (sender is Button { Tag: string app } && app.Length > 0)
        {
            _host.UpdateSettings(_host.Settings with
            {
                CompatibleApps = CompatibleApps.Add(_host.Settings.CompatibleApps, app),
            });
            // Redrawn so the new entry shows and the offer disappears, as the app is now
            // contained.
            ShowCompatibleApps();
        }
    }

    private void OnRemoveAppClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string app })
        {
            // Removal goes through the same stored-string helpers as adding, and the list is then
            // rebuilt from settings.
            _host.UpdateSettings(_host.Settings with
            {
                CompatibleApps = CompatibleApps.Remove(_host.Settings.CompatibleApps, app),
            });
            ShowCompatibleApps();
        }
    }

    private void OnAutostartClick(object sender, RoutedEventArgs e)
    {
        // The checkbox is set back from the host afterwards, so it shows the state the host
        // reports rather than only the click.
        _host.Autostart = AutostartBox.IsChecked == true;
        AutostartBox.IsChecked = _host.Autostart;
    }

    private void OnHotkeyChangeClick(object sender, RoutedEventArgs e)
    {
        // The same button starts and cancels capture; while capturing it reads "Abbrechen".
        if (_capturingHotkey)
        {
            EndHotkeyCapture();
            return;
        }

        _capturingHotkey = true;
        // Suspending the current hotkey lets the user press the existing combination without
        // triggering a recording.
        _host.SuspendHotkey();
        HotkeyButton.Content = "Abbrechen";
        HotkeyBox.Text = "Jetzt Kombination drücken …";
        SetTone(HotkeyStatusText, false);
        HotkeyStatusText.Text = "Zum Beispiel Strg+Umschalt+Leertaste, Strg+Umschalt+D oder eine F-Taste. "
            + "Kombinationen mit Alt besser meiden.";
        // Focus is needed so OnHotkeyKeyDown receives the presses.
        HotkeyBox.Focus();
    }

    /// <summary>
    /// Safe to call repeatedly; only the first call after a capture started resumes the host's
    /// hotkey.
    /// </summary>
    private void EndHotkeyCapture()
    {
        if (!_capturingHotkey)
        {
            return;
        }
        _capturingHotkey = false;
        _host.ResumeHotkey();
        HotkeyButton.Content = "Ändern";
        // Restores the stored hotkey text and status in place of the prompt.
        ShowHotkey();
    }

    private void OnHotkeyLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Losing focus to the change button is left alone, because that click ends capture itself;
        // ending here too would make the click start a new capture.
        if (!ReferenceEquals(e.NewFocus, HotkeyButton))
        {
            EndHotkeyCapture();
        }
    }

    private void OnHotkeyKeyDown(object sender, KeyEventArgs e)
    {
        if (!_capturingHotkey)
        {
            return;
        }
        // Every key press during capture is swallowed so it does not type into the box or trigger
        // window shortcuts.
        e.Handled = true;

        // Alt+Zeichen liefern Key.System statt des unterstrichenen Buchstabens –
        // die gedrückte Taste bleibt unabhängig davon erhalten.
        var key = e.Key == Key.System ? e.SystemKey
            : e.Key == Key.ImeProcessed ? e.ImeProcessedKey
            : e.Key == Key.DeadCharProcessed ? e.DeadCharProcessedKey
            : e.Key;

        // Reine Modifier-Taste: warten, bis die eigentliche Taste gedrückt wird.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift
            or Key.RightShift or Key.LWin or Key.RWin)
        {
            return;
        }

        // Modifiers are read from the keyboard state at the moment the main key goes down; Win is
        // taken from either Windows key being down.
        var modifiers = HotkeyModifiers.None;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            modifiers |= HotkeyModifiers.Control;
        }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            modifiers |= HotkeyModifiers.Shift;
        }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            modifiers |= HotkeyModifiers.Alt;
        }
        if (Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin))
        {
            modifiers |= HotkeyModifiers.Win;
        }

        // Escape ohne Zusatztaste = abbrechen.
        if (key == Key.Escape && modifiers == HotkeyModifiers.None)
        {
            EndHotkeyCapture();
            return;
        }

        var virtualKey = KeyInterop.VirtualKeyFromKey(key);
        var keyName = Hotkey.NameOf(virtualKey);
        SetTone(HotkeyStatusText, true);
        // The combination is built, printed and parsed again, so only combinations the
        // stored-settings parser accepts can be chosen; a key without a name fails here.
        if (keyName is null || !Hotkey.TryParse(new Hotkey(modifiers, virtualKey, keyName).ToString(), out var hotkey))
        {
            HotkeyStatusText.Text = "Diese Kombination eignet sich nicht. Bitte Strg, Alt oder Win "
                + "zusammen mit einer Buchstaben-, Ziffern- oder Leertaste drücken – oder eine F-Taste.";
            return;
        }

        // Registration can fail when the combination is taken; capture stays active so the user
        // can try another combination.
        if (!_host.TryChangeHotkey(hotkey))
        {
            HotkeyStatusText.Text = UiText.DisplayHotkey(hotkey.ToString())
                + " ist bereits von Windows oder einem anderen Programm belegt. Bitte eine andere Kombination drücken.";
            return;
        }

        // Capture ends here directly rather than through EndHotkeyCapture, so ResumeHotkey is not
        // called after TryChangeHotkey succeeded.
        _capturingHotkey = false;
        HotkeyButton.Content = "Ändern";
        ShowHotkey();
    }

    /// <summary>Meldung im Serverbereich, mit deutlicher Warnfarbe bei Fehlern.</summary>
    private void ShowServerStatus(string text, bool error)
    {
        SetTone(ServerStatusText, error);
        ServerStatusText.Text = text;
    }

    private void OnAccountClick(object sender, RoutedEventArgs e) => _host.ShowAccount();

    /// <summary>
    /// Validates both fields, asks before leaving an account, then saves through the host and
    /// redisplays the stored values.
    /// </summary>
    private async void OnServerSaveClick(object sender, RoutedEventArgs e)
    {
        var typed = ServerUrlBox.Text.Trim();
        var typedCert = ServerCertBox.Text.Trim();
        // An empty result from a non-empty input means the address was rejected; an empty input
        // clears the server.
        var url = ServerEndpoint.NormalizeUrl(typed);
        var cert = ServerEndpoint.NormalizeFingerprint(typedCert);

        if (typed.Length > 0 && url.Length == 0)
        {
            ShowServerStatus("Diese Adresse lässt sich nicht verwenden. Sie muss mit https:// beginnen, "
                + "zum Beispiel https://localhost:8443.", error: true);
            return;
        }
        if (typedCert.Length > 0 && cert.Length == 0)
        {
            ShowServerStatus("Der Fingerabdruck muss aus 64 Zeichen bestehen (Ziffern und die Buchstaben a bis f). "
                + "Leerzeichen und Doppelpunkte dürfen enthalten sein.", error: true);
            return;
        }
        // A fingerprint only applies to a server address, so it cannot be saved alone.
        if (url.Length == 0 && cert.Length > 0)
        {
            ShowServerStatus("Ein Fingerabdruck ohne Serveradresse hat keine Wirkung. Bitte auch die Adresse "
                + "eintragen oder beide Felder leeren.", error: true);
            return;
        }

        // Compared after normalization, so differing only in spacing or case can count as
        // unchanged.
        var changed = url != _host.Settings.ServerUrl || cert != _host.Settings.ServerCertSha256;

        // Vom Konto auf einen anderen Server oder zurück auf den eigenen PC wird erst gewechselt,
        // nachdem deutlich gewarnt wurde, dass von diesem PC abgemeldet wird.
        if (changed && _host.Endpoint.IsAccountMode && url != _host.Settings.ServerUrl)
        {
            var answer = MessageBox.Show(this,
                url.Length == 0
                    ? "Zum Einzelplatzbetrieb wechseln? Du wirst an diesem PC vom bisherigen Server abgemeldet."
                    : "Den Server wechseln? Du wirst an diesem PC vom bisherigen Server abgemeldet.",
                "Soter", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }
        }

        ServerSaveButton.IsEnabled = false;
        // The finally re-enables the button even if the switch throws; the exception is not caught
        // here.
        try
        {
            await _host.ChangeServerAsync(url, cert);
        }
        finally
        {
            ServerSaveButton.IsEnabled = true;
        }
        // Refilled from settings so the fields show the normalized values actually stored.
        ServerUrlBox.Text = _host.Settings.ServerUrl;
        ServerCertBox.Text = _host.Settings.ServerCertSha256;
        // The change applies only after a restart; the environment override warning is repeated
        // because it would still win.
        ShowServerStatus(!changed
            ? "Unverändert."
            : "Gespeichert. Die Änderung gilt nach einem Neustart des Programms "
                + "(im Infobereich „Beenden“ wählen und neu starten)."
                + (_host.ServerFromEnvironment
                    ? " Achtung: Solange die Umgebungsvariable DICTATION_SERVER_URL gesetzt ist, hat sie Vorrang."
                    : ""),
            error: false);
    }

    /// <summary>Meldung im Kopplungsbereich, mit deutlicher Warnfarbe bei Fehlern und Warnungen.</summary>
    private void ShowPairStatus(string text, bool error)
    {
        SetTone(PairStatusText, error);
        PairStatusText.Text = text;
    }

    private async void OnLanClick(object sender, RoutedEventArgs e)
    {
        // Saved first because the backend restart reads the stored setting.
        var enabled = LanBox.IsChecked == true;
        _host.UpdateSettings(_host.Settings with { LanEnabled = enabled });
        // Any displayed pairing code and URLs were issued before the change, so they are hidden
        // rather than left showing an outdated address list.
        HidePairing();
        // Disabled during the restart so repeated clicks do not start overlapping restarts.
        LanBox.IsEnabled = false;
        await _host.RestartBackendAsync();
        LanBox.IsEnabled = true;
    }

    private async void OnPairClick(object sender, RoutedEventArgs e)
    {
        PairButton.IsEnabled = false;
        // Requests a one-time pairing code and shows it as QR code, text code, address list and
        // fingerprint.
        await CallBackendAsync(async (client, token) =>
        {
            var pairing = await client.StartPairingAsync(token);
            QrImage.Source = RenderQr(pairing.PairingUri);
            PairCodeText.Text = pairing.PairingCode;
            PairUrlText.Text = string.Join(Environment.NewLine, pairing.ServerUrls);
            // The fingerprint is split into groups of four characters for reading aloud; 64
            // characters become 16 groups.
            PairFingerprintText.Text = string.Join(' ',
                pairing.CertSha256.Chunk(4).Select(chunk => new string(chunk)));
            _pairExpires = pairing.ExpiresAt;
            PairPanel.Visibility = Visibility.Visible;
            // The timer starts only after the panel is filled; the immediate call shows the
            // countdown without waiting a second.
            _pairTimer.Start();
            UpdatePairCountdown();
            // All addresses are loopback means the phone cannot reach the backend; an empty
            // address list also counts as unreachable.
            var unreachable = pairing.ServerUrls.All(url =>
                Uri.TryCreate(url, UriKind.Absolute, out var parsed) && parsed.IsLoopback);
            ShowPairStatus(unreachable
                ? "Achtung: Das Backend ist derzeit nur von diesem PC aus erreichbar. "
                    + "Damit das Handy es erreicht, den Zugriff aus dem Heimnetz erlauben und einen neuen Code erzeugen."
                : "In der Handy-App „Koppeln“ wählen und den QR-Code scannen. Der Code gilt einmal und nur wenige Minuten.",
                error: unreachable);
        }, message => ShowPairStatus(message, error: true));
        PairButton.IsEnabled = true;
    }

    /// <summary>
    /// Called each timer tick; on expiry it hides the code and fetches devices once more, since a
    /// phone may have paired at the end.
    /// </summary>
    private void UpdatePairCountdown()
    {
        var remaining = _pairExpires - DateTimeOffset.UtcNow;
        if (remaining <= TimeSpan.Zero)
        {
            HidePairing();
            ShowPairStatus("Der Kopplungscode ist abgelaufen. Bei Bedarf einen neuen erzeugen.", error: false);
            _ = RefreshDevicesAsync();
            return;
        }
        // Example: 125 seconds remaining shows "Gültig noch 2:05 Minuten"; whole minutes come from
        // TotalMinutes truncated.
        PairExpiryText.Text = $"Gültig noch {(int)remaining.TotalMinutes}:{remaining.Seconds:00} Minuten, nur einmal verwendbar.";
        // Refreshes the device list roughly every five seconds, so a newly paired phone appears
        // while the code is shown; the result is not awaited.
        if (remaining.Seconds % 5 == 0)
        {
            _ = RefreshDevicesAsync();
        }
    }

    /// <summary>
    /// Stops the timer first so no further tick can redisplay the expired code.
    /// </summary>
    private void HidePairing()
    {
        _pairTimer.Stop();
        PairPanel.Visibility = Visibility.Collapsed;
        // The QR image and code are cleared, not only hidden, so an old code cannot reappear.
        QrImage.Source = null;
        PairCodeText.Clear();
    }

    /// <summary>
    /// Builds a PNG QR code with medium error correction and ten pixels per module and loads it
    /// into a frozen image.
    /// </summary>
    private static BitmapImage RenderQr(string content)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(10);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the image no longer depends on the
        // memory stream afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        // Freezing makes the image immutable, which WPF allows to be shared across threads.
        image.Freeze();
        return image;
    }

    private async void OnDevicesRefreshClick(object sender, RoutedEventArgs e) =>
        await RefreshDevicesAsync();

    private async Task RefreshDevicesAsync()
    {
        // Returns before CallBackendAsync so a stopped backend does not show its error text during
        // polling.
        if (_host.Backend.Client is null)
        {
            return;
        }
        // Errors are ignored because this runs every few seconds during pairing and on each
        // refresh; the previous list stays shown.
        await CallBackendAsync(async (client, token) => ShowDevices(await client.ListDevicesAsync(token)),
            _ => { });
    }

    private void ShowDevices(IReadOnlyList<DeviceInfo> devices)
    {
        DevicesPanel.Children.Clear();
        // Revoked devices are hidden and the rest sorted by pairing time, oldest first.
        var active = devices.Where(device => !device.Revoked).OrderBy(device => device.PairedAt).ToList();
        DevicesEmptyText.Visibility = active.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var device in active)
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var revoke = new Button
            {
                Content = "Widerrufen",
                Padding = new Thickness(10, 3, 10, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = device,
            };
            revoke.Click += OnRevokeClick;
            DockPanel.SetDock(revoke, Dock.Right);
            row.Children.Add(revoke);

            // A device without LastSeenAt is described as not yet used.
            var lastSeen = device.LastSeenAt is { } seen
                ? "zuletzt aktiv " + seen.ToLocalTime().ToString("g", German)
                : "noch nicht verwendet";
            // Expiry is checked when the list is drawn; a device passing its date while shown
            // updates only on the next refresh.
            var expired = device.ExpiresAt <= DateTimeOffset.UtcNow;
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            text.Inlines.Add(new Run(device.DeviceName) { FontWeight = FontWeights.SemiBold });
            text.Inlines.Add(new Run(
                $"\ngekoppelt {device.PairedAt.ToLocalTime().ToString("d", German)}, {lastSeen}, "
                + (expired ? "abgelaufen – bitte neu koppeln" : $"gültig bis {device.ExpiresAt.ToLocalTime().ToString("d", German)}")));
            row.Children.Add(text);
            DevicesPanel.Children.Add(row);
        }
    }

    /// <summary>
    /// The device comes from the button's Tag, set in ShowDevices.
    /// </summary>
    private async void OnRevokeClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: DeviceInfo device })
        {
            return;
        }
        // Defaults to No so an accidental Enter does not revoke access.
        var answer = MessageBox.Show(this, $"„{device.DeviceName}“ den Zugriff entziehen? "
            + "Das Gerät muss danach neu gekoppelt werden.", "Soter",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }
        await CallBackendAsync(async (client, token) =>
        {
            // The revoke response is the updated device list, drawn directly without a separate
            // refresh; errors are shown in the pairing status.
            ShowDevices(await client.RevokeDeviceAsync(device.DeviceId, token));
        }, message => ShowPairStatus(message, error: true));
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Unsubscribing stops backend changes from refreshing a closed window.
        _host.Backend.Changed -= OnBackendChanged;
        _pairTimer.Stop();
        // The typed key is cleared so it does not remain in the closed window's password box.
        KeyBox.Clear();
        // Ending a running capture resumes the host's hotkey, which would otherwise stay
        // suspended.
        EndHotkeyCapture();
    }
}
