/*
 * Keeps one running copy per data directory and turns later launches into commands for it. Startup
 * derives a scope from the data directory, takes a named mutex and opens three auto-reset events.
 * A non-owning launch sets one event and shuts down. The owner registers thread-pool waits that
 * call the controller on the dispatcher, and OnExit unregisters them before disposing the
 * controller, theme and handles.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using Diktiergeraet.Windows.UI;
using Diktiergeraet.Core.Client;

namespace Diktiergeraet.Windows;

public partial class App
{
    private Mutex? _instance;
    private bool _ownsInstance;
    private EventWaitHandle? _showSignal;
    private EventWaitHandle? _quitSignal;
    private EventWaitHandle? _offSignal;
    private RegisteredWaitHandle? _showRegistration;
    private RegisteredWaitHandle? _quitRegistration;
    private RegisteredWaitHandle? _offRegistration;
    private AppController? _controller;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Single instance and IPC names hash the canonical data directory, so multiple
        // isolated directories can run independently under the same Windows account.
        var dataDirectory = Path.GetFullPath(ClientSettings.DefaultDataDirectory());
        // Upper-casing before hashing lets paths that differ only in case share a scope; only the
        // first 16 hex digits of the SHA-256 are kept.
        var scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(dataDirectory.ToUpperInvariant()))).Substring(0, 16);
        var mutexName = $@"Local\Diktiergeraet-{scope}";
        // _ownsInstance is false when another process already created this mutex; it decides the
        // branch below and whether OnExit releases the mutex.
        _instance = new Mutex(true, mutexName, out _ownsInstance);
        // Separate named wait handles keep the quit command, off switch, and second-instance restore signals independent.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\Diktiergeraet-Show-{scope}");
        _quitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\Diktiergeraet-Quit-{scope}");
        _offSignal = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\Diktiergeraet-Off-{scope}");
        var wantsQuit = e.Args.Contains("--quit", StringComparer.OrdinalIgnoreCase);
        var wantsOff = e.Args.Contains("--off", StringComparer.OrdinalIgnoreCase);
        // An owner started with --quit or --off has no running copy to tell, so it just exits.
        if (!_ownsInstance || wantsQuit || wantsOff)
        {
            if (!_ownsInstance)
            {
                (wantsQuit ? _quitSignal : wantsOff ? _offSignal : _showSignal).Set();
            }
            Shutdown();
            return;
        }

        // Marking dispatcher exceptions handled keeps the app alive after reporting; an error before
        // the controller exists ends the process, so no windowless copy keeps the mutex.
        DispatcherUnhandledException += (_, args) =>
        {
            _controller?.ReportUnexpectedError(args.Exception);
            args.Handled = _controller is not null;
        };
        Theme.Start(this);
        _controller = new AppController(this, dataDirectory);
        // Wait callbacks run on thread-pool threads, so BeginInvoke moves each controller call
        // onto the UI thread.
        _showRegistration = ThreadPool.RegisterWaitForSingleObject(_showSignal, (_, _) => Dispatcher.BeginInvoke(new Action(() => _controller?.ShowSettings())), null, Timeout.Infinite, false);
        // The quit wait is registered to fire once, while show and off re-arm after every signal.
        _quitRegistration = ThreadPool.RegisterWaitForSingleObject(_quitSignal, (_, _) => Dispatcher.BeginInvoke(new Action(() => _controller?.Exit())), null, Timeout.Infinite, true);
        _offRegistration = ThreadPool.RegisterWaitForSingleObject(_offSignal, (_, _) => Dispatcher.BeginInvoke(new Action(() => _controller?.SwitchOff())), null, Timeout.Infinite, false);
        _controller.Start(e.Args.Contains("--autostart", StringComparer.OrdinalIgnoreCase));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Unregistering the waits first stops callbacks from queuing work for a controller that is
        // being disposed.
        _showRegistration?.Unregister(null);
        _quitRegistration?.Unregister(null);
        _offRegistration?.Unregister(null);
        _controller?.Dispose();
        Theme.Stop();
        _showSignal?.Dispose();
        _quitSignal?.Dispose();
        _offSignal?.Dispose();
        // ReleaseMutex throws when the calling thread does not own the mutex, so only the owner
        // calls it.
        if (_ownsInstance)
        {
            _instance?.ReleaseMutex();
        }
        _instance?.Dispose();
        base.OnExit(e);
    }
}
