/*
 * Registers three overlay hotkeys, all defaulting to W with different modifiers. It then rewrites
 * any stored mapping that still equals that hotkey's old G-based default into the new W default.
 * Migrate runs after registration so that looking a hotkey up by its code finds it.
 */
using ChiselGraph.Core;
using Vintagestory.API.Client;

namespace ChiselGraph;

/// <summary>Registers the overlay hotkeys and moves mappings that are still on the
/// previous defaults to the current ones. Custom keybinds are left untouched.</summary>
public static class OverlayHotkeys
{
    public static void Register(IInputAPI input)
    {
        input.RegisterHotKey("chiselgraph-settings", L10n.Get("hotkey-settings"),
            GlKeys.W, HotkeyType.CharacterControls, true, false, false);
        input.RegisterHotKey("chiselgraph-place", L10n.Get("hotkey-place"),
            GlKeys.W, HotkeyType.MovementControls, false, false, true);
        input.RegisterHotKey("chiselgraph-toggle", L10n.Get("hotkey-toggle"),
            GlKeys.W, HotkeyType.MovementControls, false, false, false);

        // Old Ctrl+G becomes Alt+W; each new modifier set matches the default registered above.
        Migrate(input, "chiselgraph-settings",
            oldAlt: false, oldCtrl: true, oldShift: false,
            alt: true, shift: false);
        Migrate(input, "chiselgraph-place",
            oldAlt: true, oldCtrl: false, oldShift: false,
            alt: false, shift: true);
        Migrate(input, "chiselgraph-toggle",
            oldAlt: false, oldCtrl: false, oldShift: true,
            alt: false, shift: false);
    }

    private static void Migrate(
        IInputAPI input, string code,
        bool oldAlt, bool oldCtrl, bool oldShift,
        bool alt, bool shift)
    {
        KeyCombination combination = input.GetHotKeyByCode(code)?.CurrentMapping;
        // Returns unchanged when the hotkey is missing, the key is not G, it fires on key up, any
        // modifier differs from the old default, or a second key is set.
        if (combination is not { KeyCode: (int)GlKeys.G, OnKeyUp: false } ||
            combination.Alt != oldAlt || combination.Ctrl != oldCtrl ||
            combination.Shift != oldShift ||
            combination.SecondKeyCode is not (null or <= 0))
            return;
        combination.KeyCode = (int)GlKeys.W;
        combination.Alt = alt;
        // No new default uses Ctrl, so it is always cleared.
        combination.Ctrl = false;
        combination.Shift = shift;
    }
}
