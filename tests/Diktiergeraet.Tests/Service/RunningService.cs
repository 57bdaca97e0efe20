using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using Diktiergeraet.Contracts;
using Diktiergeraet.Core.Audio;
using Diktiergeraet.Core.Client;

namespace Diktiergeraet.Tests.Service;

/// <summary>
/// The built service (Diktiergeraet.Service.dll beside the tests) as a real process: a fresh
/// data directory, a free port on 127.0.0.1, the given environment (defaults: personal mode,
/// mock provider). Start returns once /api/v1/health answers; Dispose kills the process.
/// A null value removes the variable; dll may name a copy of the service elsewhere.
/// </summary>
public sealed class RunningService : IDisposable
{
    readonly Process _process;
    readonly StringBuilder _output;

    public Uri BaseUrl { get; }
    public string DataDirectory { get; }
    public string Token { get; }

    /// <summary>Pinned to the service's own certificate, sending the local token.</summary>
    public HttpClient Http { get; }

    RunningService(Process process, StringBuilder output, Uri baseUrl, string dataDirectory, string token, HttpClient http)
        => (_process, _output, BaseUrl, DataDirectory, Token, Http) = (process, output, baseUrl, dataDirectory, token, http);

    public static RunningService Start(Dictionary<string, string?>? environment = null, string dll = "Diktiergeraet.Service.dll")
    {
        var dataDirectory = Directory.CreateTempSubdirectory("dikt-").FullName;
        var baseUrl = new Uri($"https://127.0.0.1:{FreePort()}");
        var env = new Dictionary<string, string?>
        {
            ["DICTATION_DATA_DIR"] = dataDirectory,
            ["DICTATION_BIND_URL"] = baseUrl.ToString().TrimEnd('/'),
            ["DICTATION_PROVIDER"] = "mock",
            ["DICTATION_ENV_FILE"] = Path.Combine(dataDirectory, "none.env"),
            ["OPENAI_API_KEY"] = null,
        };
        foreach (var (key, value) in environment ?? new()) env[key] = value;
        var output = new StringBuilder();
        var process = Launch(dll, [], env, output);

        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline && !process.HasExited)
        {
            var cert = Path.Combine(dataDirectory, "server-cert.cer");
            var tokenFile = Path.Combine(dataDirectory, "local-client.token");
            // Im Serverbetrieb gibt es keinen lokalen Token.
            var server = env.GetValueOrDefault("DICTATION_MODE") == "server";
            if (File.Exists(cert) && (server || File.Exists(tokenFile)))
            {
                var token = server ? "" : File.ReadAllText(tokenFile).Trim();
                var http = Pinned(cert, baseUrl, server ? null : token);
                try
                {
                    if (http.GetAsync("/api/v1/health").Result.IsSuccessStatusCode)
                        return new RunningService(process, output, baseUrl, dataDirectory, token, http);
                }
                catch (AggregateException) { }
                http.Dispose();
            }
            Thread.Sleep(100);
        }
        if (!process.HasExited) process.Kill(true);
        throw new InvalidOperationException("The service did not start:\n" + output);
    }

    /// <summary>Another pinned client, with the given bearer or none.</summary>
    public HttpClient CreateClient(string? bearer) =>
        Pinned(Path.Combine(DataDirectory, "server-cert.cer"), BaseUrl, bearer);

    /// <summary>What the process wrote to stdout and stderr so far.</summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.WaitForExit(5000);
        Http.Dispose();
        try { Directory.Delete(DataDirectory, true); } catch (IOException) { }
    }

    /// <summary>A WAV of the fixed format: a 440 Hz tone of the given length, or silence.</summary>
    public static byte[] ToneWav(double seconds, bool silent = false)
    {
        var pcm = new byte[(int)(seconds * 16000) * 2];
        for (var i = 0; !silent && i < pcm.Length / 2; i++)
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16000)));
        return Wav.FromPcm(pcm);
    }

    /// <summary>The multipart body of POST /api/v1/dictations, as the clients send it.</summary>
    public static MultipartFormDataContent DictationForm(string clientSessionId, params byte[][] segments)
    {
        var metadata = new DictationMetadata(clientSessionId, Platform.Windows, "", ModeOverride.Auto, "de-AT", segments.Length);
        var form = new MultipartFormDataContent
        {
            { new StringContent(ContractJson.Serialize(metadata), Encoding.UTF8, "application/json"), "metadata" },
        };
        foreach (var segment in segments)
        {
            var part = new ByteArrayContent(segment);
            part.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            form.Add(part, "audio_segments[]", "segment.wav");
        }
        return form;
    }

    /// <summary>Starts a dll from the test output with dotnet; output is collected.</summary>
    internal static Process Launch(string dll, string[] args, Dictionary<string, string?> environment, StringBuilder output)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (key, value) in environment)
        {
            if (value is null) start.Environment.Remove(key);
            else start.Environment[key] = value;
        }
        var process = Process.Start(start)!;
        DataReceivedEventHandler collect = (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.OutputDataReceived += collect;
        process.ErrorDataReceived += collect;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    internal static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    static HttpClient Pinned(string certFile, Uri baseUrl, string? bearer)
    {
        var http = new HttpClient(PinnedHttp.CreateHandler(PinnedHttp.Fingerprint(File.ReadAllBytes(certFile))))
        {
            BaseAddress = baseUrl,
            Timeout = TimeSpan.FromSeconds(60),
        };
        if (bearer is not null) http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        return http;
    }
}
