/*
 * Sweeps a box along a straight move and asks the game whether it meets solid tiles. The box is
 * centred on the path and moves at most half a tile per step, so a fast move cannot jump over a
 * one-tile wall.
 */
using System;
using Microsoft.Xna.Framework;
using Terraria;

namespace TerraSharp.Simulation
{
    public static class TileCollision
    {
        private const float MaxStep = 8f;

        /// <summary>
        /// Tests the points after the start, ending at `to`: a 40 px move is tested at 8, 16, 24, 32
        /// and 40 px. The start is where the box already is, so it is not tested.
        /// </summary>
        public static bool Sweep(Vector2 from, Vector2 to, int width, int height)
        {
            int steps = Math.Max(1, (int)Math.Ceiling(Vector2.Distance(from, to) / MaxStep));
            Vector2 half = new Vector2(width, height) / 2f;
            for (int step = 1; step <= steps; step++)
                if (Collision.SolidCollision(Vector2.Lerp(from, to, step / (float)steps) - half, width, height))
                    return true;
            return false;
        }
    }
}
