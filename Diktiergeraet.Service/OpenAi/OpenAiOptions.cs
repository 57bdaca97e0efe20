namespace Diktiergeraet.Service.OpenAi;

/// <summary>Die Einstellungen eines Laufs gegen OpenAI: Adresse, Modelle, Prompt und Zeitgrenzen.</summary>
public sealed class OpenAiOptions
{
    /// <summary>Ohne Schrägstrich am Ende; die Pfade werden direkt angehängt.</summary>
    public string BaseUrl { get; init; } = "https://api.openai.com";

    public string TranscriptionModel { get; init; } = "";

    public string FormatModel { get; init; } = "";

    public string FormatSystemPrompt { get; init; } = "";

    /// <summary>Leer oder "none" lässt die Angabe weg.</summary>
    public string ReasoningEffort { get; init; } = "";

    /// <summary>"brackets" schickt Listenfelder als <c>name[]</c>, sonst als <c>name</c>.</summary>
    public string ArrayStyle { get; init; } = "brackets";

    /// <summary>Zeitgrenze je Erkennungsaufruf, also je Segment.</summary>
    public TimeSpan TranscriptionTimeout { get; init; } = TimeSpan.FromMinutes(2);

    public TimeSpan FormatTimeout { get; init; } = TimeSpan.FromSeconds(60);
}
