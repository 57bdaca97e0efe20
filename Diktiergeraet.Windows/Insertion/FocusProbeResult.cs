using Diktiergeraet.Core.Session;

namespace Diktiergeraet.Windows.Insertion;

/// <summary>One reading of the keyboard focus: the foreground window, what the field looks like, and who owns it.</summary>
internal sealed record FocusProbeResult(
    nint Window,
    bool IsShell,
    FocusTraits Traits,
    string Kind,
    string WindowClass,
    string ProcessName)
{
    /// <summary>For the log: the decision, the rule that made it, and the field it was made on.</summary>
    public string Diagnosis => $"{Traits.Classify()} ({Traits.Describe()}), Element {Kind}, Klasse {WindowClass}, Prozess {ProcessName}";
}
