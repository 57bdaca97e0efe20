using Diktiergeraet.Contracts;

namespace Diktiergeraet.Core.Client;

/// <summary>
/// Client preferences (spec §9.3) — persisted beside the key in the machine profile, never
/// anywhere else. The hotkey needs no key material so it is safe to read before unlocking.
/// </summary>
public sealed record ClientSettings
{
    public string Hotkey { get; init; } = "Ctrl+Shift+Space";
    public ActivationMode Activation { get; init; }
    public Session.LatchKey LatchKey { get; init; } = Session.LatchKey.Space;
    public bool Enabled { get; init; } = true;
    public bool ShowFloatingIcon { get; init; } = true;
    public string FloatingIconPositions { get; init; } = "";
    public BarSize BarSize { get; init; } = BarSize.Normal;
    public bool MaskWindowsKey { get; init; }
    public ModeOverride Mode { get; init; } = ModeOverride.Auto;
    public string Microphone { get; init; } = "";
    public InsertMethod InsertMethod { get; init; } = InsertMethod.Clipboard;
    public bool RefocusOriginalTarget { get; init; } = true;
    public bool LanEnabled { get; init; }
    public bool EscapeCancels { get; init; } = true;
    public bool AllowDictationInTerminal { get; init; }
    public bool AllowMultilineInTerminal { get; init; }
    public string CompatibleApps { get; init; } = "";
    public int Port { get; init; } = 5443;
    public bool FirstRunCompleted { get; init; }
    /// <summary>Explicit server URL from the release package; empty means discover over mDNS.</summary>
    public string ServerUrl { get; init; } = "";
    /// <summary>SHA-256 fingerprint of the pinned server certificate (spec §24); empty means use DNS.</summary>
    public string ServerCertSha256 { get; init; } = "";

    public const string FileName = "client-settings.json";

    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(System.Text.Json.JsonNamingPolicy.SnakeCaseUpper) },
    };

    public static ClientSettings Load(string dataDirectory)
    {
        try
        {
            var path = System.IO.Path.Combine(dataDirectory, FileName);
            // A missing file yields defaults without writing anything; the first Save creates it.
            if (!System.IO.File.Exists(path)) return new ClientSettings();
            var json = System.IO.File.ReadAllText(path);
            var settings = System.Text.Json.JsonSerializer.Deserialize<ClientSettings>(json, Options);
            if (settings is null) return new ClientSettings();
            // Normalize runs before the migrations so they test the canonical hotkey text, not
            // whatever spelling the file held.
            settings = settings.Normalize();
            // A v4.x config has no "activation": a deliberately changed hotkey selects hotkey mode.
            if (!HasProperty(json, "activation") && settings.Hotkey != "Ctrl+Shift+Space")
                settings = settings with { Activation = ActivationMode.Hotkey };
            // A v5.2 config has no "allow_dictation_in_terminal": keep its behaviour unchanged.
            if (!HasProperty(json, "allow_dictation_in_terminal") && settings.AllowMultilineInTerminal)
                settings = settings with { AllowDictationInTerminal = true };
            // Migrations look at the raw JSON rather than the record, because a missing property
            // and its default value deserialise identically.
            return settings;
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException
                                                    or System.IO.IOException or UnauthorizedAccessException)
        {
            // Unreadable, locked or malformed files fall back to defaults instead of failing
            // start-up; other exceptions still propagate.
            return new ClientSettings();
        }
    }

    /// <summary>Whether a config was written before a property existed (v4.x, for instance).</summary>
    private static bool HasProperty(string json, string name)
    {
        // Parsing again is safe here: Deserialize has already accepted this text, so a
        // JsonException cannot arise at this point.
        using var document = System.Text.Json.JsonDocument.Parse(json);
        return document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
            && document.RootElement.TryGetProperty(name, out _);
    }

    public void Save(string dataDirectory)
    {
        System.IO.Directory.CreateDirectory(dataDirectory);
        var path = System.IO.Path.Combine(dataDirectory, FileName);
        // Writing to a sibling temp file and then moving it over the target means a crash
        // mid-write leaves the previous file intact.
        var temporary = path + ".tmp";
        // What is written is always normalised, so a later Load sees the same values as this
        // instance would after Normalize.
        System.IO.File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(Normalize(), Options));
        System.IO.File.Move(temporary, path, overwrite: true);
    }

    public ClientSettings Normalize() => this with
    {
        Hotkey = Client.Hotkey.TryParse(Hotkey, out var hotkey) ? hotkey.ToString() : "Ctrl+Shift+Space",
        Port = Port is >= 1024 and <= 65535 ? Port : 5443,
        Microphone = Microphone ?? "",
        Mode = Enum.IsDefined(Mode) ? Mode : ModeOverride.Auto,
        InsertMethod = Enum.IsDefined(InsertMethod) ? InsertMethod : InsertMethod.Clipboard,
        Activation = Enum.IsDefined(Activation) ? Activation : default,
        LatchKey = Enum.IsDefined(LatchKey) ? LatchKey : Session.LatchKey.Space,
        BarSize = Enum.IsDefined(BarSize) ? BarSize : BarSize.Normal,
        FloatingIconPositions = FloatingIconPlacement.Sanitize(FloatingIconPositions),
        CompatibleApps = Client.CompatibleApps.Sanitize(CompatibleApps),
        // Connection endpoint (ADR-011): the URL is validated at the boundary; a malformed
        // fingerprint never becomes a live trust pin.
        ServerUrl = ServerEndpoint.NormalizeUrl(ServerUrl),
        ServerCertSha256 = ServerEndpoint.NormalizeFingerprint(ServerCertSha256),
    };

    /// <summary>
    /// An empty DICTATION_DATA_DIR counts as unset, so the profile folder under local application
    /// data is used.
    /// </summary>
    public static string DefaultDataDirectory() =>
        Environment.GetEnvironmentVariable("DICTATION_DATA_DIR") is { Length: > 0 } custom
            ? custom
            : System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diktiergeraet");
}
