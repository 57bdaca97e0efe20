/*
 * A WPF window that shows the signed-in account and lets the user edit it: quota and connection
 * state, name, usage kind, marketing consent, e-mail change with a code check, an invitation link,
 * the device list with revoke, data export, sign-out and deletion. Every service call goes through
 * CallAsync, which lets only one request run at a time and sends its error text to a chosen
 * TextBlock and its error code to the log. The account display is read from the AccountMonitor by
 * ShowAccount. ShowAccount runs again whenever the monitor raises Changed and after each
 * successful update is applied to it. On load the window refreshes through the monitor, and only
 * when the service is reachable does it then load the devices. Closing sets _closed, unsubscribes,
 * cancels the shared token and clears the input boxes.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Diktiergeraet.Contracts;
using Diktiergeraet.Core.Client;
using Microsoft.Win32;

namespace Diktiergeraet.Windows.UI;

internal partial class AccountWindow : Window
{
    private readonly AccountClient _client;
    private readonly AccountMonitor _monitor;
    private readonly Action<string> _log;
    /// <summary>
    /// Cancelled in OnClosed; its token goes to every service call, so requests still running when
    /// the window closes can stop.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// The account object whose values were last copied into the edit controls; it is compared by
    /// reference, so the boxes are refilled only when the monitor hands over a different object.
    /// </summary>
    private AccountInfo? _shown;
    /// <summary>
    /// Stays false until the first refresh has finished, so the connection line reads "checking"
    /// instead of a guessed state.
    /// </summary>
    private bool _refreshed;
    /// <summary>
    /// Set while a CallAsync request is running; further calls made meanwhile return false without
    /// doing anything.
    /// </summary>
    private bool _busy;
    private bool _closed;
    /// <summary>
    /// The challenge id from the last code request; empty means no code has been requested, and
    /// verification is refused.
    /// </summary>
    private string _emailChallenge = "";

    public AccountWindow(AccountClient client, AccountMonitor monitor, string version, Action<string> log)
    {
        InitializeComponent();
        Theme.Attach(this);
        _client = client;
        _monitor = monitor;
        _log = log;
        VersionText.Text = version;
        ProcessingText.Text = AccountUi.ProcessingNotice;
        _monitor.Changed += OnMonitorChanged;
        // Fills the window at once from the monitor's cached state; fresh data follows from
        // RefreshAsync once the window has loaded.
        ShowAccount();
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Raised with a message for the user after sign-out or deletion, just before the window
    /// closes.
    /// </summary>
    public event Action<string>? Finished;

    private static void ShowStatus(TextBlock target, string text, bool error)
    {
        // A resource reference, not a fixed brush, so the colour follows the theme if "Danger" or
        // "WindowText" change later.
        target.SetResourceReference(TextBlock.ForegroundProperty, error ? "Danger" : "WindowText");
        target.Text = text;
    }

    private void CloseOnce()
    {
        // Close is skipped once OnClosed has run, for example when the user closed the window
        // while sign-out was still awaiting.
        if (!_closed)
            Close();
    }

    private async Task<bool> CallAsync(Func<CancellationToken, Task> action, TextBlock status, string what)
    {
        // Callers treat false as failure, so a click made while another request runs is ignored.
        if (_busy || _closed)
            return false;
        _busy = true;
        Cursor = Cursors.Wait;
        // Clears the previous message so an old error does not stay next to the new attempt.
        ShowStatus(status, "", false);
        // Two callbacks are passed in: one shows a message in red on the target TextBlock, the
        // other logs a code prefixed with the action label in what.
        var succeeded = await AccountUi.CallAsync(action,
            message => ShowStatus(status, message, true),
            code => _log("Konto: " + what + " – " + code),
            _closing.Token);
        _busy = false;
        Cursor = null;
        return succeeded;
    }

    /// <summary>
    /// Changed may be raised off the UI thread; BeginInvoke queues ShowAccount on the dispatcher
    /// instead of touching controls directly.
    /// </summary>
    private void OnMonitorChanged() => Dispatcher.BeginInvoke(new Action(ShowAccount));

    private void ShowAccount()
    {
        if (_closed)
            return;
        var quota = _monitor.View(TimeZoneInfo.Local);
        QuotaText.Text = quota.Text;
        System.Windows.Automation.AutomationProperties.SetName(QuotaText, "Minutenguthaben: " + quota.Text);
        QuotaBar.Value = quota.Fraction;
        QuotaHintText.Text = quota.Hint;
        QuotaHintText.Visibility = quota.Hint.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Three states: not yet checked, online, or offline while the quota shown is the cached
        // one.
        ConnectionText.Text = !_refreshed
            ? "wird geprüft …"
            : _monitor.Online
                ? "verbunden"
                : "keine Verbindung zum Dienst – angezeigt wird der letzte bekannte Stand";
        var account = _monitor.Account;
        var signedIn = account is not null;
        // Without an account every edit control is disabled; they are enabled again as soon as the
        // monitor holds an account.
        NameBox.IsEnabled = NameSaveButton.IsEnabled = EmailChangeButton.IsEnabled =
            UsagePrivate.IsEnabled = UsageBusiness.IsEnabled = UsageBoth.IsEnabled =
            MarketingBox.IsEnabled = signedIn;
        // Skipping the same object keeps text the user is typing in NameBox from being overwritten
        // by a repeat notification.
        if (account is null || ReferenceEquals(account, _shown))
            return;
        _shown = account;
        NameBox.Text = account.Name;
        EmailText.Text = account.Email;
        ShowChoices(account);
    }

    private void ShowChoices(AccountInfo account)
    {
        // Also used to put the radio buttons and checkbox back after a failed save, because the
        // user's click has already changed them.
        UsagePrivate.IsChecked = account.Usage == UsageKind.Private;
        UsageBusiness.IsChecked = account.Usage == UsageKind.Business;
        UsageBoth.IsChecked = account.Usage == UsageKind.Both;
        MarketingBox.IsChecked = account.MarketingOptIn;
    }

    private async Task RefreshAsync()
    {
        var online = false;
        // succeeded reports whether the call itself went through; online is the monitor's answer
        // on whether the service was reached.
        var succeeded = await CallAsync(async token => { online = await _monitor.RefreshAsync(token); },
            StatusText, "Abruf");
        // The window may have closed during the await; the controls must not be updated then.
        if (_closed)
            return;
        _refreshed = true;
        ShowAccount();
        // On failure CallAsync has already shown the error, so nothing more is reported.
        if (!succeeded)
            return;
        _log(online ? "Konto: Abruf gelungen" : "Konto: Abruf nicht gelungen");
        if (!online)
        {
            // The offline warning only makes sense when there is a session to change.
            if (_client.IsSignedIn)
                ShowStatus(StatusText, "Der Dienst ist gerade nicht erreichbar. Änderungen sind erst wieder mit Verbindung möglich.", true);
            return;
        }
        // The device list needs the service, so it is loaded only after an online refresh.
        await LoadDevicesAsync();
    }

    private async void OnRefreshClick(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async Task<bool> PatchAsync(AccountPatchRequest patch, string what)
    {
        AccountInfo? updated = null;
        // A call that went through but returned no account counts as failure too.
        if (!await CallAsync(async token => { updated = await _client.UpdateAccountAsync(patch, token); },
                StatusText, what) || updated is null)
        {
            // Resets the usage and consent controls to the last shown state; the name box is left
            // as typed.
            var account = _shown;
            if (account is not null)
                ShowChoices(account);
            return false;
        }
        // The returned account is a new object, so ShowAccount's reference check lets it refill
        // the controls.
        _monitor.Apply(updated);
        ShowAccount();
        return true;
    }

    private async void OnNameSaveClick(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // An empty or blank name is rejected locally and never sent.
        if (name.Length == 0)
        {
            ShowStatus(StatusText, "Bitte gib deinen Namen ein.", true);
            return;
        }
        // Only the first field of the request is filled; the other three stay null.
        if (await PatchAsync(new AccountPatchRequest(name, null, null, null), "Name ändern"))
            ShowStatus(StatusText, "Der Name wurde gespeichert.", false);
    }

    private async void OnUsageClick(object sender, RoutedEventArgs e)
    {
        // If neither of the first two buttons is checked, the value falls through to Both.
        var usage = UsagePrivate.IsChecked == true ? UsageKind.Private
            : UsageBusiness.IsChecked == true ? UsageKind.Business
            : UsageKind.Both;
        // Clicking the button that is already selected sends nothing.
        if (_shown is null || _shown.Usage == usage)
            return;
        if (await PatchAsync(new AccountPatchRequest(null, usage, null, null), "Nutzungsart ändern"))
            ShowStatus(StatusText, "Gespeichert: " + AccountUi.UsageText(usage) + ".", false);
    }

    private async void OnConsentClick(object sender, RoutedEventArgs e)
    {
        if (_shown is null)
            return;
        // Reads the checkbox after the click has toggled it, so the request carries the new value.
        var patch = new AccountPatchRequest(null, null, MarketingBox.IsChecked == true, null);
        if (await PatchAsync(patch, "Zustimmung ändern"))
            ShowStatus(StatusText, "Die Zustimmung wurde gespeichert.", false);
    }

    private void OnEmailChangeClick(object sender, RoutedEventArgs e)
    {
        // Opening the panel drops any earlier challenge, so an old code cannot be confirmed
        // against a new address.
        _emailChallenge = "";
        NewEmailBox.Clear();
        EmailCodeBox.Clear();
        EmailCodePanel.Visibility = Visibility.Collapsed;
        EmailPanel.Visibility = Visibility.Visible;
        NewEmailBox.Focus();
    }

    private void OnEmailCancelClick(object sender, RoutedEventArgs e) => HideEmailChange();

    private void HideEmailChange()
    {
        _emailChallenge = "";
        NewEmailBox.Clear();
        EmailCodeBox.Clear();
        EmailCodePanel.Visibility = Visibility.Collapsed;
        EmailPanel.Visibility = Visibility.Collapsed;
    }

    private async void OnEmailSendClick(object sender, RoutedEventArgs e)
    {
        var email = NewEmailBox.Text.Trim();
        if (!AccountUi.LooksLikeEmail(email))
        {
            ShowStatus(StatusText, "Bitte gib die neue E-Mail-Adresse ein.", true);
            return;
        }
        ChallengeResponse? challenge = null;
        if (!await CallAsync(async token => { challenge = await _client.ChangeEmailAsync(email, token); },
                StatusText, "E-Mail ändern") || challenge is null)
            return;
        // Kept for OnEmailVerifyClick; the code box appears only once the service has returned a
        // challenge.
        _emailChallenge = challenge.ChallengeId;
        EmailCodePanel.Visibility = Visibility.Visible;
        EmailCodeBox.Clear();
        EmailCodeBox.Focus();
        ShowStatus(StatusText, "Wir haben einen Code an die neue Adresse geschickt. Bis zur Bestätigung gilt die bisherige.", false);
    }

    private async void OnEmailVerifyClick(object sender, RoutedEventArgs e)
    {
        var code = EmailCodeBox.Text.Trim();
        // The code must be exactly six ASCII digits: "123456" passes, while "12 345" is six
        // characters long but fails because of the space.
        if (_emailChallenge.Length == 0 || code.Length != 6 || !code.All(char.IsAsciiDigit))
        {
            ShowStatus(StatusText, "Bitte gib den sechsstelligen Code aus der E-Mail ein.", true);
            return;
        }
        AccountInfo? updated = null;
        // Copied to a local first, so the request uses the challenge as it was at the click even
        // if the field is reset later.
        var challenge = _emailChallenge;
        if (!await CallAsync(async token => { updated = await _client.VerifyEmailChangeAsync(challenge, code, token); },
                StatusText, "E-Mail bestätigen") || updated is null)
            return;
        _log("Konto: E-Mail geändert");
        // Clears the challenge and the boxes before the updated account is shown.
        HideEmailChange();
        _monitor.Apply(updated);
        ShowAccount();
        ShowStatus(StatusText, "Die E-Mail-Adresse wurde geändert.", false);
    }

    private async void OnInviteClick(object sender, RoutedEventArgs e)
    {
        InviteInfo? invite = null;
        if (!await CallAsync(async token => { invite = await _client.GetInviteAsync(token); },
                InviteText, "Einladung") || invite is null)
            return;
        // Only an absolute https URL is accepted; anything else, or an unavailable invite, is
        // shown as "coming soon" rather than as an error.
        if (!invite.Available || !Uri.TryCreate(invite.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
        {
            ShowStatus(InviteText, "Demnächst verfügbar", false);
            return;
        }
        try
        {
            // The second argument keeps the text on the clipboard after the program exits; a
            // clipboard held by another program throws COMException.
            Clipboard.SetDataObject(invite.Url, true);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            ShowStatus(InviteText, "Die Zwischenablage ist gerade von einem anderen Programm belegt. Bitte noch einmal klicken.", true);
            return;
        }
        // Without a code the URL is a plain download link, and no expiry or use count is shown.
        if (invite.Code is null)
        {
            ShowStatus(InviteText, "Der Link zu Soter liegt in der Zwischenablage: " + invite.Url + " – damit kann jeder Soter laden und kostenlos ausprobieren.", false);
            return;
        }
        // With an expiry date and RemainingUses 3 this builds " Er gilt bis <date> und noch für 3
        // Anmeldungen", and a final period is added. With only RemainingUses 1 it gives " Er gilt
        // noch für 1 Anmeldung".
        var description = invite.ExpiresAt is { } expires ? " Er gilt bis " + expires.ToLocalTime().ToString("d", AccountUi.German) : "";
        if (invite.RemainingUses is { } remaining)
            description += (description.Length > 0 ? " und" : " Er gilt") + (remaining == 1 ? " noch für 1 Anmeldung" : $" noch für {remaining} Anmeldungen");
        ShowStatus(InviteText, "Der Einladungslink liegt in der Zwischenablage." + (description.Length > 0 ? description + "." : ""), false);
    }

    private void OnFeedbackClick(object sender, RoutedEventArgs e) =>
        ShowStatus(InviteText, "Feedback geben: Demnächst verfügbar", false);

    private async Task LoadDevicesAsync()
    {
        IReadOnlyList<AccountDeviceInfo>? devices = null;
        if (await CallAsync(async token => { devices = await _client.ListDevicesAsync(token); },
                StatusText, "Geräteliste") && devices is not null)
            ShowDevices(devices);
    }

    private void ShowDevices(IReadOnlyList<AccountDeviceInfo> devices)
    {
        // The list is rebuilt from scratch on every call, both after loading and after a revoke.
        DevicesPanel.Children.Clear();
        DevicesEmptyText.Text = "Kein Gerät angemeldet.";
        DevicesEmptyText.Visibility = devices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Descending on the bool puts the current device first; the remaining devices follow from
        // oldest sign-in to newest.
        foreach (var device in devices.OrderByDescending(device => device.Current).ThenBy(device => device.CreatedAt))
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            // The current device gets no revoke button; leaving the session here is what sign-out
            // is for.
            if (!device.Current)
            {
                var revoke = new Button
                {
                    Content = "Zugriff entziehen",
                    Padding = new Thickness(10, 3, 10, 3),
                    VerticalAlignment = VerticalAlignment.Center,
                    Tag = device,
                };
                // The device is carried in Tag so that one shared handler can tell which row was
                // clicked.
                revoke.Click += OnRevokeClick;
                DockPanel.SetDock(revoke, Dock.Right);
                row.Children.Add(revoke);
            }
            var label = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            label.Inlines.Add(new System.Windows.Documents.Run(device.DeviceName + (device.Current ? " (dieses Gerät)" : ""))
                { FontWeight = FontWeights.SemiBold });
            // Any platform other than Windows is labelled Android.
            label.Inlines.Add(new System.Windows.Documents.Run("\n" + (device.Platform == Platform.Windows ? "Windows" : "Android")
                + ", angemeldet seit " + device.CreatedAt.ToLocalTime().ToString("d", AccountUi.German)
                + ", zuletzt aktiv " + device.LastSeenAt.ToLocalTime().ToString("g", AccountUi.German)));
            row.Children.Add(label);
            DevicesPanel.Children.Add(row);
        }
    }

    private async void OnRevokeClick(object sender, RoutedEventArgs e)
    {
        // Ignores senders that are not a button carrying a device in Tag.
        if (sender is not Button { Tag: AccountDeviceInfo device })
            return;
        // No is the default button, so pressing Enter does not revoke access.
        if (MessageBox.Show(this, "„" + device.DeviceName + "“ den Zugriff entziehen? Auf dem Gerät ist danach eine neue Anmeldung nötig.",
            "Soter", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        IReadOnlyList<AccountDeviceInfo>? devices = null;
        // The service answers with the remaining devices, which replace the list shown.
        if (await CallAsync(async token => { devices = await _client.RevokeDeviceAsync(device.DeviceId, token); },
                StatusText, "Zugriff entziehen") && devices is not null)
        {
            _log("Konto: Gerät entfernt");
            ShowDevices(devices);
        }
    }

    private async void OnExportClick(object sender, RoutedEventArgs e)
    {
        string? json = null;
        // _closed is checked because the save dialog needs this window as its owner.
        if (!await CallAsync(async token => { json = await _client.ExportAsync(token); },
                DataStatusText, "Export") || json is null || _closed)
            return;
        var dialog = new SaveFileDialog
        {
            Title = "Meine Daten exportieren",
            FileName = "diktiergeraet-konto-export.json",
            Filter = "JSON-Datei (*.json)|*.json",
            DefaultExt = ".json",
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != true)
        {
            ShowStatus(DataStatusText, "Der Export wurde nicht gespeichert.", false);
            return;
        }
        try
        {
            // UTF-8 without a byte order mark; write errors are shown as a message instead of
            // being thrown.
            File.WriteAllText(dialog.FileName, json, new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            ShowStatus(DataStatusText, "Die Datei konnte nicht gespeichert werden. Bitte einen anderen Ort wählen.", true);
            return;
        }
        _log("Konto: Export gespeichert");
        ShowStatus(DataStatusText, "Gespeichert: " + dialog.FileName, false);
    }

    private async void OnLogoutClick(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Auf diesem Gerät abmelden? Zum Diktieren ist danach eine neue Anmeldung nötig.",
            "Soter", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        var confirmed = false;
        // A failed call leaves the window open. A call that goes through closes it even when the
        // service did not confirm the sign-out.
        if (!await CallAsync(async token => { confirmed = await _client.LogoutAsync(token); },
                DataStatusText, "Abmelden"))
            return;
        // confirmed is false when the service did not acknowledge the sign-out; the messages still
        // treat this device as signed out.
        _log(confirmed ? "Konto: abgemeldet" : "Konto: abgemeldet (vom Dienst nicht bestätigt)");
        Finished?.Invoke(confirmed
            ? "Du bist abgemeldet."
            : "Du bist auf diesem Gerät abgemeldet. Der Dienst war nicht erreichbar; die Sitzung läuft dort ungenutzt ab.");
        CloseOnce();
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        DeleteEmailBox.Clear();
        DeletePanel.Visibility = Visibility.Visible;
        DeleteEmailBox.Focus();
    }

    private void OnDeleteCancelClick(object sender, RoutedEventArgs e)
    {
        DeleteEmailBox.Clear();
        DeletePanel.Visibility = Visibility.Collapsed;
        ShowStatus(DataStatusText, "", false);
    }

    private async void OnDeleteConfirmClick(object sender, RoutedEventArgs e)
    {
        var typed = DeleteEmailBox.Text.Trim();
        // The typed address must match the shown e-mail ignoring case. If no account was ever
        // shown, only blank input is rejected.
        if (typed.Length == 0 || _shown is not null && !string.Equals(typed, _shown.Email, StringComparison.OrdinalIgnoreCase))
        {
            ShowStatus(DataStatusText, "Die Adresse stimmt nicht mit der E-Mail-Adresse des Kontos überein. Es wurde nichts gelöscht.", true);
            return;
        }
        // The typed address is passed to the service along with the request.
        if (!await CallAsync(token => _client.DeleteAccountAsync(typed, token), DataStatusText, "Konto löschen"))
            return;
        _log("Konto: gelöscht");
        Finished?.Invoke("Dein Konto wurde gelöscht.");
        CloseOnce();
    }

    protected override void OnClosed(EventArgs e)
    {
        // _closed is set first, so continuations still pending from awaited calls stop updating
        // controls.
        base.OnClosed(e);
        _closed = true;
        _monitor.Changed -= OnMonitorChanged;
        // Cancels the token shared by all requests still in flight.
        _closing.Cancel();
        // Clears the boxes that held an e-mail address or a verification code.
        NewEmailBox.Clear();
        EmailCodeBox.Clear();
        DeleteEmailBox.Clear();
    }
}
