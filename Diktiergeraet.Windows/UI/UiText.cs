using System.Linq;
using Diktiergeraet.Core.Client;

namespace Diktiergeraet.Windows.UI;

/// <summary>
/// German display names for the keys in a hotkey string. The configuration keeps the internal names.
/// </summary>
internal static class UiText
{
    /// <summary>
    /// Splits on '+', so every part maps on its own; names not listed, such as Alt or letters, pass
    /// through unchanged.
    /// </summary>
    public static string DisplayHotkey(string hotkey) => string.Join('+', hotkey.Split('+').Select(part => part switch
    {
        "Ctrl" => "Strg",
        "Shift" => "Umschalt",
        "Space" => "Leertaste",
        "Insert" => "Einfg",
        "Home" => "Pos1",
        "End" => "Ende",
        "PageUp" => "Bild auf",
        "PageDown" => "Bild ab",
        _ => part
    }));
}
