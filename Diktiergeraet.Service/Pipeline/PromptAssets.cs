/*
 * Loads the model texts and the personal keyword list once, at construction, from files. The
 * formatter system prompt is required and throws if missing, and its version label is taken from
 * its title line. Transcription hints are optional and become "" when absent. Keywords come from
 * the user dictionary in the data directory, or from the example file in the config directory when
 * no user file exists.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Diktiergeraet.Service.Pipeline;

/// <summary>Die Texte, die über OpenAI an das Modell gehen, und das persönliche Wörterbuch.</summary>
public sealed partial class PromptAssets
{
    public const string DictionaryFileName = "personal-dictionary.json";

    private const int MaxKeywords = 100;

    /// <summary>Der Systemspruch für den Formatierer.</summary>
    public string FormatSystemPrompt { get; }

    /// <summary>Die Versionsbezeichnung aus der Titelzeile des Systemspruchs.</summary>
    public string FormatPromptVersion { get; }

    /// <summary>Hinweise für die Spracherkennung.</summary>
    public string TranscriptionPrompt { get; }

    /// <summary>Persönliche Wörter, höchstens hundert, ohne Dubletten.</summary>
    public IReadOnlyList<string> Keywords { get; }

    public PromptAssets(ServiceSettings settings)
    {
        var promptPath = Path.Combine(settings.ConfigDirectory, "formatter.system.de.md");
        if (!File.Exists(promptPath))
            throw new InvalidOperationException("Der Formatierungs-Prompt fehlt: " + promptPath);

        FormatSystemPrompt = File.ReadAllText(promptPath, Encoding.UTF8).Trim();
        // The pattern has no Multiline option, so it matches only at the very start of the trimmed
        // text. "# FORMATTER_SYSTEM_DE v1.2" yields "FORMATTER_SYSTEM_DE v1.2". Without a match
        // the label carries no version.
        var title = TitleVersion().Match(FormatSystemPrompt);
        FormatPromptVersion = title.Success ? title.Groups[1].Value
                                            : "FORMATTER_SYSTEM_DE";

        var hintsPath = Path.Combine(settings.ConfigDirectory, "transcription-hints.de.txt");
        TranscriptionPrompt = File.Exists(hintsPath) ? File.ReadAllText(hintsPath, Encoding.UTF8).Trim() : "";

        var userDictionary = Path.Combine(settings.DataDirectory, DictionaryFileName);
        // The example file is used only when the user file is absent. An unreadable or malformed
        // user file yields an empty list instead.
        Keywords = ReadTerms(File.Exists(userDictionary) ? userDictionary
                                : Path.Combine(settings.ConfigDirectory, "personal-dictionary.example.json"));
    }

    private static IReadOnlyList<string> ReadTerms(string path)
    {
        try
        {
            if (!File.Exists(path)) return [];
            using var document = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("terms", out var terms)
                || terms.ValueKind != JsonValueKind.Array) return [];

            // Keeps string entries only, trimmed, 1 to 80 characters long, with case-insensitive
            // duplicates removed so the first spelling wins, and stops after 100. For example, ["
            // Abc ", "abc", 5, ""] gives ["Abc"].
            return terms.EnumerateArray().Where(t => t.ValueKind == JsonValueKind.String)
                        .Select(t => t.GetString()!.Trim())
                        .Where(t => t.Length is > 0 and <= 80)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Take(MaxKeywords).ToList();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // Bad JSON or a read error gives an empty list, so construction still succeeds; other
            // exceptions propagate.
            return [];
        }
    }

    [GeneratedRegex(@"^#\s*(FORMATTER_SYSTEM_DE\s+v[0-9.]*[0-9])", RegexOptions.CultureInvariant)]
    private static partial Regex TitleVersion();
}
