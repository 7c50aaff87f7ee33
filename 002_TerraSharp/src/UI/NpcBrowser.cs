/*
 * Supplies the NPC-specific parts of a grid browser: an index of NPC ids named through the game's
 * language table, five category filters, a sort by maximum life, and per-slot drawing that spawns
 * on click. Every category first asks NpcSpawner.Available, and the index is refreshed whenever
 * the spawner's multiplayer state flips, so the visible set follows that state. Clicking a slot
 * passes the type to NpcSpawner.Spawn with a count of one, or Batch while Shift is held.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terraria;
using Terraria.ID;
using TerraSharp.Features;

namespace TerraSharp.UI
{
    /// <summary>Browse every spawnable NPC; a click spawns it in front of the player.</summary>
    public sealed class NpcBrowser : GridBrowser
    {
        const int Batch = 10;
        /// <summary>
        /// Multiplayer state seen on the last draw. A mismatch with NpcSpawner.Multiplayer triggers
        /// an index refresh.
        /// </summary>
        bool _multiplayer;

        public NpcBrowser()
            : base("npcs", "NPC Spawner", new Vector2(660, 140), 532, 554, "Search NPCs by name or ID", "NPCs",
                  new IdIndex(() => NpcCount, Lang.GetNPCNameValue), Categories, Sorts)
        {
        }

        static int NpcCount => NPCID.Count;

        /// <summary>
        /// Returns null when the id has no sample NPC. The category filters then treat that type as
        /// not matching, and the life sort treats it as zero life.
        /// </summary>
        static NPC Sample(int type) => ContentSamples.NpcsByNetId.TryGetValue(type, out NPC n) ? n : null;

        static bool IsBoss(int type)
        {
            NPC n = Sample(type);
            return n != null && n.boss;
        }

        static bool IsCritter(int type) =>
            NPCID.Sets.CountsAsCritter[type] || Main.npcCatchable[type];

        protected override void DrawContent(Rectangle body)
        {
            // Refreshing only when the state changes keeps the index from being rebuilt every
            // frame, yet still re-filters it after a mode switch.
            if (_multiplayer != NpcSpawner.Multiplayer)
            {
                _multiplayer = NpcSpawner.Multiplayer;
                Index.Refresh();
            }

            // The grid stops 30 pixels above the bottom so the hint line has room below it.
            DrawSearchGrid(body, body.Y, body.Bottom - 30);
            string hint = _multiplayer ? "Multiplayer: only boss summons the server accepts" :
                          $"Click: spawn in front of you   Shift click: spawn {Batch}";
            Render.TextMid(Widgets.SpriteBatch, hint,
                new Rectangle(body.X + 4, body.Bottom - 26, body.Width, 26), Widgets.Dim, 0.72f);
        }

        protected override void DrawSlot(int type, Rectangle bounds, bool hot)
        {
            Widgets.Slot(bounds, hot);
            // Loads the NPC's assets first, so the texture lookup below can find them.
            Main.instance.LoadNPC(type);
            Texture2D texture = GameTextures.Get("Npc", type);
            if (texture != null)
            {
                Widgets.Icon(texture, new Rectangle(bounds.X + 4, bounds.Y + 4, bounds.Width - 8, bounds.Height - 8),
                    GameTextures.Frame(texture, 1, Main.npcFrameCount[type]));
            }

            if (hot)
            {
                string action = _multiplayer ? "Click to summon" : "Click to spawn";
                Widgets.Tooltip = $"{Index.Name(type)}\n{(IsBoss(type) ? "Boss" : "NPC")} #{type}   {action}";
                if (Widgets.Click)
                {
                    NpcSpawner.Spawn(type, Widgets.Shift ? Batch : 1);
                    Widgets.Sound(SoundID.MenuTick);
                }
            }
        }

        static readonly BrowserCategory[] Categories =
        {
            new BrowserCategory("All", NpcSpawner.Available),
            new BrowserCategory("Bosses", type => NpcSpawner.Available(type) && IsBoss(type)),
            new BrowserCategory("Enemies",
                type => NpcSpawner.Available(type) && Sample(type) is NPC n && !n.friendly && !n.townNPC &&
                        !IsBoss(type) && !IsCritter(type)),
            new BrowserCategory("Town", type => NpcSpawner.Available(type) && Sample(type) is NPC n && n.townNPC),
            new BrowserCategory("Critters", type => NpcSpawner.Available(type) && IsCritter(type)),
        };

        static readonly BrowserSort[] Sorts =
        {
            new BrowserSort("Life", (a, b) => (Sample(b)?.lifeMax ?? 0).CompareTo(Sample(a)?.lifeMax ?? 0)),
        };
    }
}
