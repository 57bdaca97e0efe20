/*
 * Lets the settings window read the running program's settings, server source, backend, hotkey and
 * hook status, and ask for changes.
 */
using Diktiergeraet.Core.Client;
using Diktiergeraet.Windows.Backend;

namespace Diktiergeraet.Windows;

/// <summary>What the settings window reads from and changes in the running program.</summary>
internal interface ISettingsHost
{
    /// <summary>
    /// There is no setter, so changes go in through UpdateSettings as a whole ClientSettings.
    /// </summary>
    ClientSettings Settings { get; }
    ServerEndpoint Endpoint { get; }
    bool ServerFromEnvironment { get; }
    bool ServerFromPackage { get; }
    /// <summary>
    /// Gives access to the host's State, Port, Error and Changed event.
    /// </summary>
    BackendHost Backend { get; }
    bool KeyboardHookReady { get; }
    bool HotkeyRegistered { get; }
    string LastUnrecognizedApp { get; }
    bool Autostart { get; set; }
    string DataDirectory { get; }
    bool TestAudio { get; }

    void ShowAccount();
    void UpdateSettings(ClientSettings updated);
    void SuspendHotkey();
    void ResumeHotkey();
    bool TryChangeHotkey(Hotkey hotkey);
    Task ChangeServerAsync(string url, string fingerprint);
    Task RestartBackendAsync();
}
