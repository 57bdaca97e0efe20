// =============================================================================
// OpenAI-Stand-in: lokaler Ersatz für die OpenAI-API, nur für Tests und Probeläufe
// -----------------------------------------------------------------------------
// Das ist nicht OpenAI, und es erkennt keine Sprache. Es bedient nur, was der
// Diktierdienst ruft:
//   POST /v1/audio/transcriptions  misst im hochgeladenen WAV, wie lange gesprochen
//                                  wird (20-ms-Rahmen über der Lautstärkeschwelle),
//                                  und antwortet mit einem deutschen Satz darüber;
//                                  Stille ergibt leeren Text.
//   POST /v1/responses             liest das Transkript aus der Nutzernachricht und
//                                  gibt es unverändert in der strikten
//                                  json_schema-Form zurück, die der Formatierer liest.
//   GET  /v1/models                die Modelle, die es kennt.
// Jeder Aufruf braucht "Authorization: Bearer <Schlüssel>", sonst 401. Ein
// unbekanntes Modell ergibt 404.
// Aufruf: dotnet run --project stubs/OpenAiStandIn -- <Port> <Schlüssel>
// Es bindet nur an 127.0.0.1.
// =============================================================================

using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("Aufruf: OpenAiStandIn <Port> <Schlüssel>");
    return 2;
}
var apiKey = args[1];
// Die Vorgaben des Diktierdienstes (OPENAI_TRANSCRIPTION_MODEL, OPENAI_FORMAT_MODEL).
string[] models = ["gpt-transcribe", "gpt-5.6-luna"];

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization.ToString() != "Bearer " + apiKey)
    {
        await Error(401, "Incorrect API key provided.", "invalid_api_key").ExecuteAsync(context);
        return;
    }
    await next(context);
});

app.MapGet("/v1/models", () => Results.Json(new
{
    @object = "list",
    data = models.Select(id => new { id, @object = "model", owned_by = "stand-in" }),
}));

app.MapPost("/v1/audio/transcriptions", async (HttpRequest request) =>
{
    if (!request.HasFormContentType) return Error(400, "Expected multipart/form-data.", "invalid_request");
    var form = await request.ReadFormAsync();
    if (!models.Contains(form["model"].ToString())) return Error(404, "The model does not exist.", "model_not_found");
    if (form.Files["file"] is not { } file) return Error(400, "The field file is missing.", "invalid_request");
    using var buffer = new MemoryStream();
    await file.CopyToAsync(buffer);
    if (SpeechSeconds(buffer.ToArray()) is not { } seconds) return Error(400, "Audio file is not a PCM WAV.", "invalid_value");
    var text = seconds == 0 ? ""
        : $"Die Aufnahme enthält {seconds.ToString("0.0", CultureInfo.GetCultureInfo("de-DE"))} Sekunden Sprache.";
    return Results.Json(new { text });
});

app.MapPost("/v1/responses", async (HttpRequest request) =>
{
    JsonNode? body;
    try { body = await JsonNode.ParseAsync(request.Body); }
    catch (JsonException) { return Error(400, "The body is not valid JSON.", "invalid_json"); }
    var model = body?["model"]?.GetValue<string>();
    if (model is null || !models.Contains(model)) return Error(404, "The model does not exist.", "model_not_found");
    // Die Nutzernachricht ist "Diktatdaten …:\n{json}"; das Transkript steht im JSON.
    var user = body?["input"]?.AsArray().FirstOrDefault(m => m?["role"]?.GetValue<string>() == "user")?["content"]?.GetValue<string>();
    string? transcript = null;
    try { transcript = user?.IndexOf('{') is >= 0 and var start ? JsonNode.Parse(user[start..])?["transcript"]?.GetValue<string>() : null; }
    catch (JsonException) { }
    if (transcript is null) return Error(400, "The user message holds no transcript.", "invalid_request");
    // Kontext und Sicherheit: der erste Wert, den das Schema der Anfrage erlaubt.
    var schema = body?["text"]?["format"]?["schema"]?["properties"];
    string First(string field) => schema?[field]?["enum"]?.AsArray().FirstOrDefault()?.GetValue<string>() ?? "";
    var answer = new JsonObject
    {
        ["formatted_text"] = transcript,
        ["context"] = First("context"),
        ["confidence"] = First("confidence"),
        ["warning_codes"] = new JsonArray(),
    };
    return Results.Json(new
    {
        id = "resp_" + Guid.NewGuid().ToString("N"),
        @object = "response",
        status = "completed",
        model,
        output = new[]
        {
            new { type = "message", role = "assistant", content = new[] { new { type = "output_text", text = answer.ToJsonString() } } },
        },
    });
});

app.Run();
return 0;

static IResult Error(int status, string message, string code) =>
    Results.Json(new { error = new { message, type = "invalid_request_error", code } }, statusCode: status);

// Sekunden Sprache im WAV (16-bit PCM): 20-ms-Rahmen, deren Effektivwert über 1 % des
// Vollausschlags liegt. Null, wenn die Datei kein lesbares WAV ist.
static double? SpeechSeconds(byte[] wav)
{
    if (wav.Length < 12 || !wav.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !wav.AsSpan(8, 4).SequenceEqual("WAVE"u8)) return null;
    int rate = 0, channels = 0, bits = 0;
    for (var offset = 12; offset + 8 <= wav.Length;)
    {
        var id = Encoding.ASCII.GetString(wav, offset, 4);
        var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(wav.AsSpan(offset + 4)), (uint)(wav.Length - offset - 8));
        var chunk = wav.AsSpan(offset + 8, size);
        if (id == "fmt " && size >= 16)
        {
            channels = BinaryPrimitives.ReadUInt16LittleEndian(chunk[2..]);
            rate = BinaryPrimitives.ReadInt32LittleEndian(chunk[4..]);
            bits = BinaryPrimitives.ReadUInt16LittleEndian(chunk[14..]);
        }
        else if (id == "data" && bits == 16 && rate >= 50 && channels > 0)
        {
            var frameBytes = rate / 50 * channels * 2;
            var frames = 0;
            for (var start = 0; start + frameBytes <= size; start += frameBytes)
            {
                double sum = 0;
                for (var i = start; i < start + frameBytes; i += 2)
                {
                    double sample = BinaryPrimitives.ReadInt16LittleEndian(chunk[i..]);
                    sum += sample * sample;
                }
                if (Math.Sqrt(sum / (frameBytes / 2)) > 328) frames++;
            }
            return frames / 50.0;
        }
        offset += 8 + size + (size & 1);
    }
    return null;
}
