/*
 * Runs actions on key presses. Each binding name maps to a key in Settings.HotkeyBindings, and
 * Update, called once per tick, acts on keys that went down since the previous tick. While a
 * binding is being captured, the next key press becomes its key instead (Escape unbinds it) and
 * capture ends. Nothing fires while a text field has focus, and actions that need a world do not
 * fire on the title screen.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;
using Terraria;
using TerraSharp.Core;
using TerraSharp.Features;

namespace TerraSharp.UI;

public static class Hotkeys
{
    private static readonly (string Name, Action Run, bool NeedsWorld)[] Bindings =
    [
        ("Menu", () => WindowManager.Toggle(WindowManager.Menu), false),
        ("Teleport to cursor", PlayerFeatures.TeleportCursor, true),
    ];

    /// <summary>The binding names in display order.</summary>
    public static IReadOnlyList<string> Names { get; } = Array.ConvertAll(Bindings, binding => binding.Name);

    /// <summary>The binding waiting for its next key, or null. WindowManager.Unfocus clears it.</summary>
    public static string? Capturing { get; set; }

    public static string KeyName(string name) =>
        Settings.HotkeyBindings.TryGetValue(name, out Keys key) && key != Keys.None ? key.ToString() : "None";

    public static void Update()
    {
        foreach (Keys key in Main.keyState.GetPressedKeys())
        {
            if (Main.oldKeyState.IsKeyDown(key))
                continue;
            if (Capturing != null)
            {
                Settings.HotkeyBindings[Capturing] = key == Keys.Escape ? Keys.None : key;
                // Also releases the input block that capture held.
                WindowManager.Unfocus();
                return;
            }
            if (WindowManager.Focus != null)
                return;
            foreach (var (name, run, needsWorld) in Bindings)
                if (Settings.HotkeyBindings[name] == key && !(needsWorld && Main.gameMenu))
                    run();
        }
    }
}
