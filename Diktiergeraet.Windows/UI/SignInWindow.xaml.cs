/*
 * Runs the dialog that signs a user in, or creates an account, with a one-time code sent by email.
 * The service's public settings are loaded when the window opens. They decide whether registration
 * is offered and which legal links can be clicked. After that the window requests a code for the
 * entered address and verifies the six-digit code against the returned challenge id. Every service
 * call goes through CallAsync, which uses _busy to refuse overlapping calls and passes the token
 * that OnClosed cancels. A one-second timer keeps the resend button and its countdown in step with
 * the resend time the service returned.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Diktiergeraet.Contracts;
using Diktiergeraet.Core.Client;

namespace Diktiergeraet.Windows.UI
{
    /// <summary>
    /// Anmeldung oder Anlegen eines Kontos mit einem Code per E-Mail; dazu, welche Daten
    /// verarbeitet werden und wo sie hingehen.
    /// </summary>
    internal partial class SignInWindow : Window
    {
        private readonly AccountClient _client;
        /// <summary>
        /// Receives the verified account; it is invoked only after a successful verification, just
        /// before the window closes.
        /// </summary>
        private readonly Action<AccountInfo> _signedIn;
        /// <summary>
        /// Gets short progress lines prefixed "Anmeldung:", plus the error code of each failed
        /// call, while the user sees only the message in StatusText.
        /// </summary>
        private readonly Action<string> _log;
        /// <summary>
        /// Runs only while the code panel is shown: RequestCodeAsync starts it, and Back and
        /// OnClosed stop it.
        /// </summary>
        private readonly DispatcherTimer _resendTimer = new() { Interval = TimeSpan.FromSeconds(1) };
        private readonly CancellationTokenSource _closing = new();

        /// <summary>
        /// Stays null until a config load succeeds, so LoadConfigAsync keeps retrying on later
        /// requests.
        /// </summary>
        private PublicConfigResponse? _config;
        private string _challengeId = "";
        /// <summary>
        /// False means registration mode, which is the default; it is forced to true once the
        /// config reports that registration is closed.
        /// </summary>
        private bool _login;
        private bool _busy;
        /// <summary>
        /// UTC instant from which a resend is allowed: the time of the request plus the service's
        /// ResendAfterSeconds, clamped at zero.
        /// </summary>
        private DateTimeOffset _resendAt;

        public SignInWindow(AccountClient client, Action<AccountInfo> signedIn, Action<string> log)
        {
            InitializeComponent();
            Theme.Attach(this);
            _client = client;
            _signedIn = signedIn;
            _log = log;
            ProcessingText.Text = AccountUi.ProcessingNotice;
            _resendTimer.Tick += (_, _) => UpdateResend();
            // Runs before any config exists, so the links show the pending notice and the
            // registration form is shown; LoadConfigAsync runs both steps again once the config
            // arrives.
            ShowLinks();
            ApplyMode();
            Loaded += async (_, _) =>
            {
                NameBox.Focus();
                // If loading fails, _config stays null and RequestCodeAsync tries again before it
                // registers.
                await LoadConfigAsync();
            };
        }

        /// <summary>
        /// Before the config has loaded this is false, so registration counts as open.
        /// </summary>
        private bool RegistrationClosed
            => _config?.Registration is RegistrationMode.Closed;

        private void ShowStatus(string text, bool error)
        {
            // A resource reference rather than a fixed brush, so the colour follows a theme swap
            // while the window is open.
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, error ? "Danger" : "WindowText");
            StatusText.Text = text;
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            ContinueButton.IsEnabled = !busy;
            VerifyButton.IsEnabled = !busy;
            BackButton.IsEnabled = !busy;
            // Also re-evaluates the resend button, which must stay disabled during a call.
            UpdateResend();
        }

        /// <summary>
        /// Returns false without calling the service when a call is already running. Otherwise it
        /// clears the status, disables the buttons and routes errors to the status line. The error
        /// code goes to the log, labelled with what. The buttons are enabled again when the call
        /// returns.
        /// </summary>
        private async Task<bool> CallAsync(Func<CancellationToken, Task> action, string what)
        {
            if (_busy)
            {
                return false;
            }
            SetBusy(true);
            ShowStatus("", false);
            var ok = await AccountUi.CallAsync(
                action,
                message => ShowStatus(message, error: true),
                code => _log("Anmeldung: " + what + " – " + code),
                _closing.Token);
            SetBusy(false);
            return ok;
        }

        /// <summary>
        /// Returns true at once if a config is already loaded. A refused call, an error or a null
        /// reply leaves _config null and returns false.
        /// </summary>
        private async Task<bool> LoadConfigAsync()
        {
            if (_config is not null)
            {
                return true;
            }
            PublicConfigResponse? config = null;
            // The result is captured in a local because CallAsync only accepts actions that return
            // a plain Task.
            var ok = await CallAsync(async token => config = await _client.GetConfigAsync(token), "Angaben des Dienstes");
            if (!ok || config is null)
            {
                return false;
            }
            _config = config;
            if (RegistrationClosed)
            {
                // OnModeClick refuses to toggle while registration is closed, so this switch to
                // login cannot be undone.
                _login = true;
            }
            ShowLinks();
            ApplyMode();
            return true;
        }

        /// <summary>Anmelden (E-Mail) oder Anlegen (zusätzlich Name und Art der Nutzung).</summary>
        private void ApplyMode()
        {
            var registering = !_login;
            NamePanel.Visibility = UsagePanel.Visibility = registering ? Visibility.Visible : Visibility.Collapsed;
            // The mode link is hidden when registration is closed, because there is nothing to
            // switch to.
            ModeLinkBlock.Visibility = RegistrationClosed ? Visibility.Collapsed : Visibility.Visible;
            ModeLinkText.Text = registering ? "Ich habe schon ein Konto" : "Neues Konto anlegen";
            IntroText.Text = RegistrationClosed
                ? "Neue Konten können derzeit nicht angelegt werden. Wenn du schon ein Konto hast, melde dich "
                    + "mit deiner E-Mail-Adresse an."
                : registering
                    ? RegisterIntro(_config?.FreeMinutes)
                    : "Melde dich mit deiner E-Mail-Adresse an. Du bekommst einen Code per E-Mail.";
        }

        /// <summary>Kopfzeile beim Anlegen; nennt das Startguthaben, sofern der Dienst eines
        /// über null angibt.</summary>
        internal static string RegisterIntro(int? freeMinutes)
            => "Soter kostenlos ausprobieren: Name, E-Mail-Adresse und wofür du Soter nutzt – mehr braucht es "
                + "nicht. Du bekommst einen Code per E-Mail, ein Passwort gibt es nicht."
                + (freeMinutes is > 0
                    ? $" Ein neues Konto startet mit {freeMinutes} Minuten Guthaben."
                    : "");

        private void ShowLinks()
        {
            // Cleared first, so calling it again after the config load replaces the placeholder
            // entries instead of adding more.
            LinksPanel.Children.Clear();
            AddLink("Datenschutz", _config?.PrivacyUrl);
            AddLink("Impressum", _config?.ImprintUrl);
            AddLink("Nutzungsbedingungen", _config?.TermsUrl);
        }

        private void AddLink(string title, string? url)
        {
            var block = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            };
            // Only absolute https addresses become clickable; null, relative or other-scheme
            // values show the title with the pending notice in hint colour.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            {
                var link = new Hyperlink(new Run(title));
                link.Click += (_, _) =>
                {
                    // The null-forgiving operator holds here because TryCreate has already
                    // succeeded on url.
                    if (!AccountUi.OpenWebPage(url!))
                    {
                        ShowStatus("Die Seite ließ sich nicht öffnen.", error: true);
                    }
                };
                block.Inlines.Add(link);
            }
            else
            {
                block.SetResourceReference(TextBlock.ForegroundProperty, "HintText");
                block.Text = title + ": " + AccountUi.LegalPending;
            }
            LinksPanel.Children.Add(block);
        }

        private void OnModeClick(object sender, RoutedEventArgs e)
        {
            if (_busy || RegistrationClosed)
            {
                return;
            }
            _login = !_login;
            // Drops any error that belonged to the other mode.
            ShowStatus("", false);
            ApplyMode();
        }

        private UsageKind? SelectedUsage()
            => UsagePrivate.IsChecked == true ? UsageKind.Private
                : UsageBusiness.IsChecked == true ? UsageKind.Business
                : UsageBoth.IsChecked == true ? UsageKind.Both
                : null;

        private async void OnContinueClick(object sender, RoutedEventArgs e) => await RequestCodeAsync();

        /// <summary>Fordert einen Code an – beim ersten Mal und bei "Neuen Code anfordern".</summary>
        private async Task RequestCodeAsync()
        {
            var email = EmailBox.Text.Trim();
            if (!AccountUi.LooksLikeEmail(email))
            {
                ShowStatus("Bitte gib deine E-Mail-Adresse ein.", error: true);
                return;
            }

            Func<CancellationToken, Task<ChallengeResponse>> request;
            if (_login)
            {
                request = token => _client.LoginAsync(new LoginRequest(email, Platform.Windows, AccountUi.DeviceName()), token);
            }
            else
            {
                // Registration needs the config. If loading fails, the error is already shown. If
                // loading has just revealed that registration is closed, _login is now true and
                // the form has switched, so nothing is sent.
                if (!await LoadConfigAsync() || _login)
                {
                    return;
                }
                var name = NameBox.Text.Trim();
                if (name.Length == 0)
                {
                    ShowStatus("Bitte gib deinen Namen ein.", error: true);
                    return;
                }
                if (SelectedUsage() is not { } usage)
                {
                    ShowStatus("Bitte wähle aus, wie du Soter hauptsächlich nutzt.", error: true);
                    return;
                }
                var register = new RegisterRequest(name, email, usage, Platform.Windows, AccountUi.DeviceName(), "", false);
                request = token => _client.RegisterAsync(register, token);
            }

            ChallengeResponse? challenge = null;
            // A refused or failed call leaves challenge null, and the details panel stays in
            // place.
            var ok = await CallAsync(async token => challenge = await request(token), "Code anfordern");
            if (!ok || challenge is null)
            {
                return;
            }

            _log("Anmeldung: Code angefordert");
            _challengeId = challenge.ChallengeId;
            // Example: ResendAfterSeconds 60 allows a resend 60 seconds from now; a negative value
            // allows it immediately.
            _resendAt = DateTimeOffset.UtcNow.AddSeconds(Math.Max(0, challenge.ResendAfterSeconds));
            DetailsPanel.Visibility = Visibility.Collapsed;
            CodePanel.Visibility = Visibility.Visible;
            // Moves the default button so that Enter verifies the code instead of requesting
            // another.
            ContinueButton.IsDefault = false;
            VerifyButton.IsDefault = true;
            CodeBox.Clear();
            CodeBox.Focus();
            _resendTimer.Start();
            UpdateResend();
        }

        private void UpdateResend()
        {
            if (CodePanel.Visibility != Visibility.Visible)
            {
                return;
            }
            // Rounds up, so 0.3 seconds left still shows 1 and keeps the button disabled until the
            // wait has fully passed.
            var seconds = (int)Math.Ceiling((_resendAt - DateTimeOffset.UtcNow).TotalSeconds);
            ResendButton.IsEnabled = !_busy && seconds <= 0;
            ResendText.Text = seconds > 0
                ? $"Keine E-Mail bekommen? Ein neuer Code lässt sich in {seconds} Sekunden anfordern."
                : "Keine E-Mail bekommen? Sieh im Spam-Ordner nach oder fordere einen neuen Code an.";
        }

        private async void OnResendClick(object sender, RoutedEventArgs e)
        {
            // Checks the clock itself, because the button state is refreshed only once per tick.
            if (DateTimeOffset.UtcNow < _resendAt)
            {
                return;
            }
            await RequestCodeAsync();
            // An empty status after the request means no error was reported: CallAsync clears the
            // status, and failures fill it.
            if (CodePanel.Visibility == Visibility.Visible && StatusText.Text.Length == 0)
            {
                ShowStatus("Ein neuer Code ist unterwegs. Der bisherige gilt nicht mehr.", error: false);
            }
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            _resendTimer.Stop();
            // Clears the challenge so that a later verification cannot use the old one.
            _challengeId = "";
            CodeBox.Clear();
            CodePanel.Visibility = Visibility.Collapsed;
            DetailsPanel.Visibility = Visibility.Visible;
            VerifyButton.IsDefault = false;
            ContinueButton.IsDefault = true;
            ShowStatus("", false);
        }

        private async void OnVerifyClick(object sender, RoutedEventArgs e)
        {
            var code = CodeBox.Text.Trim();
            // Exactly six ASCII digits after trimming; "12 345" or a code with full-width digits
            // is rejected before any call.
            if (code.Length != 6 || !code.All(char.IsAsciiDigit))
            {
                ShowStatus("Bitte gib den sechsstelligen Code aus der E-Mail ein.", error: true);
                return;
            }

            AccountInfo? account = null;
            var ok = await CallAsync(
                async token => account = await _client.VerifyAsync(_challengeId, code, token),
                "Code prüfen");
            if (!ok || account is null)
            {
                return;
            }
            _log("Anmeldung: gelungen");
            // The callback runs before Close, so the caller gets the account while the window
            // still exists.
            _signedIn(account);
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _resendTimer.Stop();
            // Cancels before disposing, so calls that are still pending observe the cancellation.
            _closing.Cancel();
            _closing.Dispose();
            // Der Code ist ein Einmalschlüssel: nach dem Verlassen hat er hier nichts mehr zu suchen.
            CodeBox.Clear();
            EmailBox.Clear();
            NameBox.Clear();
        }
    }
}
