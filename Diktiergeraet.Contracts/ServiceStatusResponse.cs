namespace Diktiergeraet.Contracts;

using System.Text.Json.Serialization;

/// <summary>Service status response. Provider key values never
/// appear here, only whether a key is configured.</summary>
public sealed record ServiceStatusResponse(
    [property: JsonPropertyName("provider_mode")] string ProviderMode,
    [property: JsonPropertyName("openai_key_configured")] bool OpenAiKeyConfigured,
    [property: JsonPropertyName("transcription_model")] string TranscriptionModel,
    [property: JsonPropertyName("format_model")] string FormatModel,
    [property: JsonPropertyName("format_prompt_version")] string FormatPromptVersion,
    [property: JsonPropertyName("lan_enabled")] bool LanEnabled,
    [property: JsonPropertyName("audio_minutes_used_today")] double AudioMinutesUsedToday,
    [property: JsonPropertyName("audio_minutes_daily_limit")] double AudioMinutesDailyLimit);
