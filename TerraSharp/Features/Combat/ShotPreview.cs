/*
 * Previews where the held item's shots would fly toward the cursor. Update dry-runs the item at
 * the mouse's world position, flies up to five resulting shots for 180 ticks, and stores the
 * traced points in Paths. Paths are cleared when the feature is off, the player is dead or the
 * mouse is over a window.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;

using Terraria;
using TerraSharp.Core;
using TerraSharp.Simulation;
using TerraSharp.UI;

namespace TerraSharp.Features.Combat
{
    public static class ShotPreview
    {
        public static List<Path> Paths { get; } = [];

        private static int _lastTick;

        public static void Update(Player player)
        {
            if (!Settings.ShotPreview || player.dead || WindowManager.MouseOver) { Paths.Clear(); return; }
            // Outside those cases it recomputes at most every 3 ticks and otherwise keeps the
            // previous paths.
            if (Clock.Tick - _lastTick < 3) return;
            _lastTick = Clock.Tick;
            using Profiler.Scope scope = Profiler.Measure(Feature.ShotPreview);

            Paths.Clear(); Item item = player.HeldItem;
            if (!Sandbox.CanDryRun(item) || Sandbox.DryRun(player, item, Main.MouseWorld) is not { } shots) return;
            for (int i = 0; i < shots.Count && i < 5; i++)
            {
                Vector2[] path = new Vector2[181];
                // Only paths with more than one traced point are kept; Count marks how many
                // entries of Points are valid.
                if (Sandbox.Fly(shots[i], 180, path) is var count && count > 1) Paths.Add(new(path, count));
            }
        }

        public sealed record Path(Vector2[] Points, int Count);
    }
}
