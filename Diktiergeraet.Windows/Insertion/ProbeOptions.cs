namespace Diktiergeraet.Windows.Insertion;

/// <summary>
/// The configurable inputs to the external-target probe — the consequence rule
/// (ADR-011 rule 5): a configured value is a value the probe uses, not a value
/// the user sees and the probe ignores. Read from configuration by
/// <see cref="Diagnostics.TargetProbeDiagnostic"/> and by the focus monitor, so a
/// policy edit takes effect without a restart or reconfiguring the permission.
/// </summary>
internal sealed record ProbeOptions(bool AllowTerminal, string CompatibleApps)
{
	/// <summary>
	/// Terminals off and no applications named: the probe's defaults, which are
	/// also what the options are before configuration is read.
	/// </summary>
	public static readonly ProbeOptions Default = new(false, "");
}
