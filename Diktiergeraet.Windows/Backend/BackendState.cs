namespace Diktiergeraet.Windows.Backend;

/// <summary>Where the local service stands. Stopped comes first: it is the state before any start.</summary>
internal enum BackendState
{
    Stopped,
    Starting,
    Running,
    Failed,
}
