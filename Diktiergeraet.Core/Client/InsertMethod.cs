namespace Diktiergeraet.Core.Client;

/// <summary>
/// How an insert reaches the target.
/// </summary>
public enum InsertMethod
{
    /// <summary>Clipboard write plus paste key.</summary>
    Clipboard,

    /// <summary>Typing a single line of text.</summary>
    TypeSingleLine,
}
