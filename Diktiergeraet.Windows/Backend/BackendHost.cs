using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Diktiergeraet.Core.Client;

namespace Diktiergeraet.Windows.Backend;

/// <summary>
/// Runs the local service as a child process in personal mode, on 127.0.0.1 or, with the home
/// network allowed, on every address. Once its health check answers over its own pinned
/// certificate, the client for it is handed out; a restart or exit ends the process.
/// </summary>
internal sealed class BackendHost : IDisposable
{
    /// <summary>The service's program, built beside this one.</summary>
    public const string ExecutableName = "Diktiergeraet.Service.exe";
    private const string HealthPath = "/api/v1/health";
    private const string CertificateFile = "server-cert.cer";
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    private readonly string _dataDirectory;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Process? _process;
    private string _firstError = "";
    private volatile bool _disposed;

    public BackendHost(string dataDirectory) => _dataDirectory = dataDirectory;

    public BackendState State { get; private set; }
    public int Port { get; private set; }
    public string Error { get; private set; } = "";

    /// <summary>Set only while the service runs.</summary>
    public BackendClient? Client { get; private set; }

    /// <summary>Raised on any thread after every change of state.</summary>
    public event Action? Changed;

    /// <summary>Starts the service, or starts it anew with the given port and network setting.</summary>
    public async Task StartAsync(int port, bool lanEnabled)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _gate.WaitAsync();
        try
        {
            Stop();
            ObjectDisposedException.ThrowIf(_disposed, this);
            Set(BackendState.Starting, port, "", null);
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, ExecutableName))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            start.Environment["DICTATION_DATA_DIR"] = _dataDirectory;
            start.Environment["DICTATION_BIND_URL"] = $"https://127.0.0.1:{port}";
            start.Environment["DICTATION_LAN_ENABLED"] = lanEnabled ? "true" : "false";
            start.Environment["DICTATION_MODE"] = "personal";
            var process = new Process { StartInfo = start, EnableRaisingEvents = true };
            _firstError = "";
            // The first line on the error stream names the failure; the lines after it are its trace.
            process.ErrorDataReceived += (_, e) =>
            {
                if (_firstError.Length == 0 && !string.IsNullOrWhiteSpace(e.Data))
                {
                    _firstError = e.Data.Trim();
                }
            };
            process.Exited += (_, _) => OnExited(process);
            try
            {
                process.Start();
            }
            catch (Exception error) when (error is Win32Exception or InvalidOperationException)
            {
                process.Dispose();
                Set(BackendState.Failed, port, "Der Dienst ließ sich nicht starten: " + error.Message, null);
                return;
            }
            _process = process;
            // Both streams are read to the end, so the service never blocks on a full pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (await WaitForHealthAsync(process, port) && ReferenceEquals(_process, process))
            {
                Set(BackendState.Running, port, "", new BackendClient(new Uri($"https://127.0.0.1:{port}"), _dataDirectory));
            }
            else if (ReferenceEquals(_process, process) && !process.HasExited)
            {
                Stop();
                Set(BackendState.Failed, port, "Der Dienst hat nicht rechtzeitig geantwortet.", null);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Asks the health route until it answers, the process ends or time runs out. The certificate
    /// is read on every try: the service writes a new one before it listens.
    /// </summary>
    private async Task<bool> WaitForHealthAsync(Process process, int port)
    {
        var certificate = Path.Combine(_dataDirectory, CertificateFile);
        var deadline = Stopwatch.StartNew();
        while (deadline.Elapsed < StartTimeout && !_disposed && !process.HasExited)
        {
            try
            {
                if (File.Exists(certificate))
                {
                    var pin = PinnedHttp.Fingerprint(await File.ReadAllBytesAsync(certificate));
                    using var http = new HttpClient(PinnedHttp.CreateHandler(pin)) { Timeout = TimeSpan.FromSeconds(2) };
                    using var response = await http.GetAsync(new Uri($"https://127.0.0.1:{port}{HealthPath}"));
                    if (response.IsSuccessStatusCode)
                    {
                        return true;
                    }
                }
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
            {
                // Not listening yet, or still on last run's certificate.
            }
            await Task.Delay(PollInterval);
        }
        return false;
    }

    private void OnExited(Process process)
    {
        if (_disposed || !ReferenceEquals(_process, process))
        {
            return;
        }
        int code;
        try
        {
            // The error stream is read to its end before the exit code is taken.
            process.WaitForExit();
            code = process.ExitCode;
        }
        catch (InvalidOperationException)
        {
            code = -1;
        }
        Set(BackendState.Failed, Port, _firstError.Length > 0 ? _firstError : $"Der Dienst wurde unerwartet beendet (Code {code}).", null);
    }

    /// <summary>Ends the child process, if one runs; its exit is then no failure.</summary>
    private void Stop()
    {
        var process = _process;
        _process = null;
        if (process is not null)
        {
            try
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
            catch (Exception error) when (error is InvalidOperationException or Win32Exception)
            {
                // Already gone.
            }
            process.Dispose();
        }
        if (State != BackendState.Stopped)
        {
            Set(BackendState.Stopped, Port, "", null);
        }
    }

    private void Set(BackendState state, int port, string error, BackendClient? client)
    {
        State = state;
        Port = port;
        Error = error;
        Client = client;
        Changed?.Invoke();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Stop();
    }
}
