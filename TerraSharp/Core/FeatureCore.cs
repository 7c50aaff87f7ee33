/*
 * Provides one shared tick counter and helpers that save, restore and aim the game's mouse
 * coordinates; Save and Restore hand back the same (X, Y) pair, so a caller can point at a world
 * position and then put the cursor back.
 */
using Microsoft.Xna.Framework;

using Terraria;

namespace TerraSharp.Core
{
    /// <summary>
    /// Single monotonic tick source. Seconds belong to presentation, ticks to gameplay logic.
    /// </summary>
    public static class Clock
    {
        public static int Tick { get; private set; }
        public static void Advance() => Tick++;
    }

    public static class GameMouse
    {
        public static (int X, int Y) Save() => (Main.mouseX, Main.mouseY);
        public static void Restore((int X, int Y) saved) => (Main.mouseX, Main.mouseY) = saved;
        public static void PointAt(Vector2 world)
        {
            // Subtracting the camera's top-left world position turns world coordinates into client
            // pixels, truncated to int.
            Main.mouseX = (int)(world.X - Main.screenPosition.X);
            float y = world.Y - Main.screenPosition.Y;

            // Main.UpdateMouseInformation converts upside-down screen Y before storing mouseY.
            // A bypass must invert the physical client Y rather than the world-space mouseY.
            Main.mouseY = (int)(Main.LocalPlayer.gravDir == -1f ? Main.screenHeight - y : y);
        }
    }
}
