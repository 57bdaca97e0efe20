namespace Diktiergeraet.Windows.UI;

/// <summary>The pages of the settings window; Account is the one it opens with.</summary>
internal enum SettingsSection
{
    Account,
    Minutes,
    Behavior,
    Keys,
    Help,
    About,
}
