/*
 * Builds the service's immutable runtime configuration. Load first fixes the data directory, then
 * reads a .env file located from it, and fills each property through a local lookup: a non-blank
 * process environment variable wins, then the .env value, then a coded default. Numbers pass
 * through ParseDouble and usually Math.Clamp, page links through HttpsUrlOrNull, and flags through
 * IsTrue or IsFalse. GetBindUri checks BindUrl only when a caller asks for it, so a bad bind
 * address does not stop Load.
 */
using System.Globalization;

namespace Diktiergeraet.Service;

using Diktiergeraet.Contracts;

/// <summary>
/// Laufzeitkonfiguration des Dienstes.
/// </summary>
public sealed record ServiceSettings
{
    public required string DataDirectory { get; init; }

    public required string ConfigDirectory { get; init; }

    /// <summary>
    /// Load uses this when DICTATION_BIND_URL is unset or blank, and GetBindUri accepts it because
    /// it is an absolute https address.
    /// </summary>
    public const string DefaultBindUrl = "https://127.0.0.1:5443";

    public string BindUrl { get; init; } = DefaultBindUrl;

    public bool LanEnabled { get; init; }

    public IReadOnlyList<string> PublicUrls { get; init; } = [];

    public bool IsDevelopment { get; init; }

    /// <summary>
    /// Load lowercases it, so a value of "Mock" is stored as "mock".
    /// </summary>
    public string ProviderMode { get; init; } = "auto";

    /// <summary>
    /// Load stores null rather than an empty string when no key is found in either source.
    /// </summary>
    public string? OpenAiApiKeyFromEnvironment { get; init; }

    public string OpenAiBaseUrl { get; init; } = "https://api.openai.com";

    public string TranscriptionModel { get; init; } = "gpt-transcribe";

    public string FormatModel { get; init; } = "gpt-5.6-luna";

    public string FormatReasoningEffort { get; init; } = "low";

    public string TranscriptionArrayStyle { get; init; } = "brackets";

    public string MockTranscript { get; init; } = "das ist ein Testdiktat vom Mock-Anbieter ohne echte Spracherkennung";

    public int MockDelayMilliseconds { get; init; }

    /// <summary>
    /// A configured 0 or negative value cannot be set through Load, because ParseDouble rejects it
    /// and 120 is used instead.
    /// </summary>
    public double MaxDailyAudioMinutes { get; init; } = 120;

    /// <summary>
    /// Starts at 0, and Load can only replace it with a positive number.
    /// </summary>
    public double MaxMonthlyAudioMinutes { get; init; }

    /// <summary>
    /// Load truncates this but does not clamp it: "45.9" gives 45, and "0" or "-1" fall back to 30.
    /// </summary>
    public int DictationsPerMinute { get; init; } = 30;

    public int MaxConcurrentJobs { get; init; } = 32;

    public int MaxQueuedJobs { get; init; } = 64;

    public double QueueWaitSeconds { get; init; } = 8;

    /// <summary>"personal" oder "server".</summary>
    public string Mode { get; init; } = "personal";

    /// <summary>
    /// The comparison is exact and case-sensitive. Load lowercases Mode, so "SERVER" in the
    /// environment still counts, but a record built directly with "Server" does not.
    /// </summary>
    public bool IsServerMode => Mode == "server";

    /// <summary>
    /// Empty when the variable is unset or blank.
    /// </summary>
    public string AdminToken { get; init; } = "";

    public RegistrationMode Registration { get; init; } = RegistrationMode.Invite;

    public int FreeMinutes { get; init; } = 100;

    public double AccountDailyMinutes { get; init; } = 60;

    public int MaxNewAccountsPerDay { get; init; } = 300;

    public int NewAccountsPerNetworkPerDay { get; init; } = 5;

    public int MaxCodeMailsPerHour { get; init; } = 300;

    public int MaxCodeMailsPerDay { get; init; } = 2000;

    public IReadOnlyList<string> BlockedEmailDomains { get; init; } = [];

    public int StarterGrantRetentionDays { get; init; } = 365;

    public bool InvitesEnabled { get; init; } = true;

    /// <summary>
    /// Load stores an empty string, not null, when the value is missing or is not an absolute https
    /// URL.
    /// </summary>
    public string InviteUrl { get; init; } = "";

    public int InviteDays { get; init; } = 14;

    public int InviteMaxUses { get; init; } = 5;

    /// <summary>
    /// Load leaves this null when the value is missing or is not an absolute https URL. The same
    /// rule applies to ImprintUrl and TermsUrl.
    /// </summary>
    public string? PrivacyUrl { get; init; }

    public string? ImprintUrl { get; init; }

    public string? TermsUrl { get; init; }

    public IReadOnlyList<string> TrustedProxies { get; init; } = [];

    public string SmtpHost { get; init; } = "";

    public int SmtpPort { get; init; } = 587;

    public string SmtpUser { get; init; } = "";

    public string SmtpPassword { get; init; } = "";

    public string SmtpFrom { get; init; } = "";

    public bool SmtpStartTls { get; init; } = true;

    public static ServiceSettings Load()
    {
        // DICTATION_DATA_DIR is read straight from the process environment because the .env file
        // is located from this directory and cannot supply it. A value of spaces only passes the
        // length test here and is used untrimmed, unlike values read through Env.
        string dataDirectory = Environment.GetEnvironmentVariable("DICTATION_DATA_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "Diktiergeraet");

        // The .env contents are loaded once and captured by Env, so every later lookup reads the
        // same dictionary.
        var dotEnv = DotEnv.Load(DotEnv.FindFile(dataDirectory));

        // Die Umgebungsvariable zieht vor .env.
        string Env(string key, string fallback = "")
        {
            var value = Environment.GetEnvironmentVariable(key);
            // Blank or whitespace-only environment values count as unset, so the .env entry is
            // used in their place.
            if (string.IsNullOrWhiteSpace(value) && dotEnv.TryGetValue(key, out var fromFile))
            {
                value = fromFile;
            }

            // Example: environment value "  " and .env value " 8080 " gives "8080". A blank .env
            // value also falls back. The fallback itself is returned untrimmed.
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        // The key is read into a local first so that an empty result can become null below.
        string openAiFromEnv = Env("OPENAI_API_KEY");
        // Example: DICTATION_MAX_CONCURRENT_JOBS=5000 clamps to 1000, "abc" or "-3" give 32, and
        // "2.9" truncates to 2. An unknown DICTATION_REGISTRATION value maps to Invite. Comma
        // lists are trimmed, empty entries are dropped, and an unset list becomes an empty array.
        return new ServiceSettings
        {
            DataDirectory = dataDirectory,
            ConfigDirectory = Path.Combine(AppContext.BaseDirectory, "config"),
            BindUrl = Env("DICTATION_BIND_URL", DefaultBindUrl),
            LanEnabled = IsTrue(Env("DICTATION_LAN_ENABLED")),
            PublicUrls = Env("DICTATION_PUBLIC_URLS").Split(
                ',',
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            IsDevelopment = string.Equals(
                Env("DICTATION_ENV", "Production"),
                "Development",
                StringComparison.OrdinalIgnoreCase),
            ProviderMode = Env("DICTATION_PROVIDER", "auto").ToLowerInvariant(),
            OpenAiApiKeyFromEnvironment = openAiFromEnv.Length > 0 ? openAiFromEnv : null,
            OpenAiBaseUrl = Env("OPENAI_BASE_URL", "https://api.openai.com").TrimEnd('/'),
            TranscriptionModel = Env("OPENAI_TRANSCRIPTION_MODEL", "gpt-transcribe"),
            FormatModel = Env("OPENAI_FORMAT_MODEL", "gpt-5.6-luna"),
            FormatReasoningEffort = Env("OPENAI_FORMAT_REASONING_EFFORT", "low").ToLowerInvariant(),
            TranscriptionArrayStyle = Env("OPENAI_TRANSCRIPTION_ARRAY_STYLE", "brackets").ToLowerInvariant(),
            MockTranscript = Env(
                "DICTATION_MOCK_TRANSCRIPT",
                "das ist ein Testdiktat vom Mock-Anbieter ohne echte Spracherkennung"),
            MockDelayMilliseconds =
                (int)Math.Clamp(ParseDouble(Env("DICTATION_MOCK_DELAY_MS"), 0), 0, 30000),
            MaxDailyAudioMinutes = ParseDouble(Env("DICTATION_MAX_DAILY_AUDIO_MINUTES"), 120),
            MaxMonthlyAudioMinutes = ParseDouble(Env("DICTATION_MAX_MONTHLY_AUDIO_MINUTES"), 0),
            DictationsPerMinute =
                (int)ParseDouble(Env("DICTATION_MAX_DICTATIONS_PER_MINUTE"), 30),
            MaxConcurrentJobs = (int)Math.Clamp(
                ParseDouble(Env("DICTATION_MAX_CONCURRENT_JOBS"), 32),
                1, 1000),
            MaxQueuedJobs = (int)Math.Clamp(
                ParseDouble(Env("DICTATION_MAX_QUEUED_JOBS"), 64),
                1, 10000),
            QueueWaitSeconds = Math.Clamp(
                ParseDouble(Env("DICTATION_QUEUE_WAIT_SECONDS"), 8),
                0.1, 120),
            Mode = Env("DICTATION_MODE", "personal").ToLowerInvariant(),
            AdminToken = Env("DICTATION_ADMIN_TOKEN"),
            Registration = Env("DICTATION_REGISTRATION", "invite").ToLowerInvariant() switch
            {
                "open" => RegistrationMode.Open,
                "closed" => RegistrationMode.Closed,
                _ => RegistrationMode.Invite,
            },
            FreeMinutes = (int)Math.Clamp(
                ParseDouble(Env("DICTATION_FREE_MINUTES"), 100), 1, 100000),
            AccountDailyMinutes = ParseDouble(
                Env("DICTATION_ACCOUNT_DAILY_MINUTES"), 60),
            MaxNewAccountsPerDay = (int)Math.Clamp(ParseDouble(
                Env("DICTATION_MAX_NEW_ACCOUNTS_PER_DAY"), 300), 1, 1_000_000),
            NewAccountsPerNetworkPerDay = (int)Math.Clamp(ParseDouble(
                Env("DICTATION_NEW_ACCOUNTS_PER_NETWORK_PER_DAY"), 5), 1, 10000),
            MaxCodeMailsPerHour = (int)Math.Clamp(ParseDouble(
                Env("DICTATION_MAX_CODE_MAILS_PER_HOUR"), 300), 1, 1_000_000),
            MaxCodeMailsPerDay = (int)Math.Clamp(ParseDouble(
                Env("DICTATION_MAX_CODE_MAILS_PER_DAY"), 2000), 1, 10_000_000),
            BlockedEmailDomains = Env("DICTATION_BLOCKED_EMAIL_DOMAINS")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            StarterGrantRetentionDays = (int)Math.Clamp(ParseDouble(
                Env("DICTATION_STARTER_GRANT_RETENTION_DAYS"), 365), 1, 3650),
            InvitesEnabled = !IsFalse(Env("DICTATION_INVITES_ENABLED")),
            InviteUrl = HttpsUrlOrNull(Env("DICTATION_INVITE_URL")) ?? "",
            InviteDays = (int)Math.Clamp(ParseDouble(Env("DICTATION_INVITE_DAYS"), 14), 1, 365),
            InviteMaxUses = (int)Math.Clamp(
                ParseDouble(Env("DICTATION_INVITE_MAX_USES"), 5), 1, 1000),
            PrivacyUrl = HttpsUrlOrNull(Env("DICTATION_PRIVACY_URL")),
            ImprintUrl = HttpsUrlOrNull(Env("DICTATION_IMPRINT_URL")),
            TermsUrl = HttpsUrlOrNull(Env("DICTATION_TERMS_URL")),
            TrustedProxies = Env("DICTATION_TRUSTED_PROXIES")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            SmtpHost = Env("DICTATION_SMTP_HOST"),
            SmtpPort = (int)Math.Clamp(ParseDouble(
                Env("DICTATION_SMTP_PORT"), 587), 1, 65535),
            SmtpUser = Env("DICTATION_SMTP_USER"),
            SmtpPassword = Env("DICTATION_SMTP_PASSWORD"),
            SmtpFrom = Env("DICTATION_SMTP_FROM"),
            SmtpStartTls = !IsFalse(Env("DICTATION_SMTP_STARTTLS"))
        };
    }

    /// <summary>
    /// Returns the input string unchanged rather than the parsed form. Empty input, relative paths
    /// and http addresses all give null.
    /// </summary>
    private static string? HttpsUrlOrNull(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var parsed)
            && parsed.Scheme == Uri.UriSchemeHttps
                ? value
                : null;

    /// <summary>Die einzige zugelassene Bind-Adresse: echtes TLS, niemals HTTP.</summary>
    public Uri GetBindUri()
    {
        // Load does not validate BindUrl, so a non-https or unparsable address fails only here,
        // with InvalidOperationException.
        if (!Uri.TryCreate(BindUrl, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException(
                "DICTATION_BIND_URL muss eine https-Adresse sein, zum Beispiel https://127.0.0.1:5443.");
        }

        return uri;
    }

    /// <summary>
    /// IsTrue and IsFalse are not opposites: a value like "maybe" is neither. LanEnabled then stays
    /// false, while InvitesEnabled and SmtpStartTls stay true.
    /// </summary>
    private static bool IsTrue(string value) =>
        value.Equals("true", StringComparison.OrdinalIgnoreCase)
        || value == "1"
        || value.Equals("yes", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only "false", "0" or "no", ignoring case, turn off the settings that default to true.
    /// </summary>
    private static bool IsFalse(string value) =>
        value.Equals("false", StringComparison.OrdinalIgnoreCase)
        || value == "0"
        || value.Equals("no", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parsing uses the invariant culture, so "1.5" gives 1.5, while "1,5" fails and returns the
    /// fallback. Zero, negative numbers and NaN also return the fallback because of the positive
    /// check.
    /// </summary>
    private static double ParseDouble(string value, double fallback) =>
        double.TryParse(
            value,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var parsed) && parsed > 0
                ? parsed
                : fallback;
}
