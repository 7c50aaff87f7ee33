/*
 * Provides three in-game helpers: a searchable NPC spawner grid, floating team frames, and a cache
 * that renders player heads into textures. NpcBrowser plugs filters, a sort and slot drawing into
 * GridBrowser, and spawns through Features.NpcSpawner. PartyFrames lays out one frame per shown
 * player on every draw and records the hit rectangles that its Interactive and Draggable checks
 * read on the next frame. PlayerHeads.Draw only requests a head; the texture is filled later in
 * PrepareRenderTarget, so heads appear only once Install has registered the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terraria;
using Terraria.DataStructures;
using Terraria.GameContent;
using Terraria.ID;
using Terraria.Localization;
using Terraria.ModLoader;
using TerraSharp.Core;

namespace TerraSharp.UI
{
    /// <summary>
    /// Grid over every NPC type up to NPCLoader.NPCCount, named through Lang and filtered by the
    /// category and sort tables below.
    /// </summary>
    public sealed class NpcBrowser : GridBrowser
    {
        private const int Batch = 10;
        /// <summary>
        /// Multiplayer mode seen on the previous draw; a change refreshes the index so the listed
        /// types are recomputed for the new mode.
        /// </summary>
        private bool _multiplayer;

        private static int NpcCount => NPCLoader.NPCCount;
        protected override string ModOf(int type) => NPCLoader.GetNPC(type)?.Mod.DisplayNameClean;

        public NpcBrowser()
            : base("npcs", "NPC Spawner", new Vector2(660, 140), 532, 554, "Search NPCs by name or ID", "NPCs",
                new IdIndex(() => NpcCount, Lang.GetNPCNameValue), Categories, Sorts)
        {
        }

        /// <summary>
        /// Returns null for types without a content sample, and callers treat null as not a boss,
        /// not a town NPC and zero life.
        /// </summary>
        private static NPC Sample(int type) => ContentSamples.NpcsByNetId.TryGetValue(type, out NPC sample) ? sample : null;

        /// <summary>
        /// Every filter starts with Available, so a type hidden from "All" stays hidden in every
        /// tab. A type with no sample fails the Enemies pattern and the Town check, so it appears
        /// only under All, Bosses or Critters.
        /// </summary>
        private static readonly BrowserCategory[] Categories =
        {
            new BrowserCategory("All", Features.NpcSpawner.Available),
            new BrowserCategory("Bosses", type => Features.NpcSpawner.Available(type) && IsBoss(type)),
            new BrowserCategory("Enemies", type => Features.NpcSpawner.Available(type) && Sample(type) is { friendly: false, townNPC: false } && !IsBoss(type) && !IsCritter(type)),
            new BrowserCategory("Town", type => Features.NpcSpawner.Available(type) && Sample(type)?.townNPC == true),
            new BrowserCategory("Critters", type => Features.NpcSpawner.Available(type) && IsCritter(type))
        };

        /// <summary>
        /// Compares b against a, so higher lifeMax sorts first: 5000 comes before 100, and types
        /// without a sample count as 0 and go last.
        /// </summary>
        private static readonly BrowserSort[] Sorts = { new BrowserSort("Life", (a, b) => (Sample(b)?.lifeMax ?? 0).CompareTo(Sample(a)?.lifeMax ?? 0)) };

        protected override void DrawContent(Rectangle body)
        {
            // Checked on every draw, so a mode switch takes effect without reopening the window.
            if (_multiplayer != Features.NpcSpawner.Multiplayer) { _multiplayer = Features.NpcSpawner.Multiplayer; Index.Refresh(); }
            // The grid stops 30 px above the bottom to leave the row where the hint text is drawn.
            DrawSearchGrid(body, body.Y, body.Bottom - 30);
            string hint = _multiplayer ? "Multiplayer: only boss summons the server accepts" : $"Click: spawn in front of you   Shift click: spawn {Batch}";
            Render.TextMid(Widgets.SpriteBatch, hint, new Rectangle(body.X + 4, body.Bottom - 26, body.Width, 26), Widgets.Dim, 0.72f);
        }

        protected override void DrawSlot(int type, Rectangle bounds, bool hot)
        {
            Widgets.Slot(bounds, hot);
            // Loads the NPC texture before fetching it; the type's frame count is passed with it
            // so the icon is cut from the sprite sheet rather than showing the whole sheet.
            Main.instance.LoadNPC(type);
            Texture2D texture = GameTextures.Get("Npc", type);
            if (texture != null)
            {
                Widgets.Icon(texture, new Rectangle(bounds.X + 4, bounds.Y + 4, bounds.Width - 8, bounds.Height - 8), GameTextures.Frame(texture, 1, Main.npcFrameCount[type]));
            }
            // Only the hovered slot sets a tooltip or reacts to a click.
            if (!hot) return;
            string verb = _multiplayer ? "Click to summon" : "Click to spawn";
            Widgets.Tooltip = $"{Index.Name(type)}\n{(IsBoss(type) ? "Boss" : "NPC")} #{type}   {verb}";
            if (!Widgets.Click) return;
            Features.NpcSpawner.Spawn(type, Widgets.Shift ? Batch : 1);
            Widgets.Sound(SoundID.MenuTick);
        }

        private static bool IsBoss(int type) => Sample(type)?.boss == true;
        private static bool IsCritter(int type) => NPCID.Sets.CountsAsCritter[type] || Main.npcCatchable[type];
    }

    /// <summary>
    /// Frameless window whose height is recomputed from the drawn frames on every draw.
    /// </summary>
    public sealed class PartyFrames : Window
    {
        private const int FrameWidth = 240;
        private const int RowHeight = 40;
        private const int IconSize = 16;
        private static readonly Color Life = new(220, 50, 50);
        private static readonly Color Mana = new(70, 110, 235);
        /// <summary>
        /// Frame and eye rectangles from the last draw, cleared and rebuilt in DrawBody; the input
        /// checks read the previous frame's layout.
        /// </summary>
        private readonly List<Rectangle> _frames = new();
        private readonly List<Rectangle> _eyes = new();

        public PartyFrames()
            : base("party", "", new Vector2(20, 440), FrameWidth, RowHeight)
        {
        }

        public override bool Open { get => Settings.PartyFrames; set => Settings.PartyFrames = value; }
        public override bool Frameless => true;

        /// <summary>
        /// With the menu closed, the window is interactive only while the mouse is over a drawn
        /// frame.
        /// </summary>
        public override bool Interactive => !Main.gameMenu && (WindowManager.Menu.Open || _frames.Exists(frame => frame.Contains(Widgets.Mouse)));
        /// <summary>
        /// Dragging needs the menu open and the mouse off every eye icon, so clicking an eye never
        /// starts a drag.
        /// </summary>
        public override bool Draggable => WindowManager.Menu.Open && !_eyes.Exists(eye => eye.Contains(Widgets.Mouse));

        public override void DrawBody(Rectangle body)
        {
            if (Main.gameMenu) return;
            _frames.Clear();
            _eyes.Clear();
            Player local = Main.LocalPlayer;
            int y = body.Y;
            // The team loop runs only when the local player is on a team (team > 0); otherwise
            // only the optional own frame is drawn.
            if (Settings.PartySelf) y += Frame(local, body.X, y, body.Width);
            for (int i = 0; i < Main.maxPlayers && local.team > 0; i++)
            {
                if (i != Main.myPlayer && Main.player[i] is { active: true } player && player.team == local.team) y += Frame(player, body.X, y, body.Width);
            }
            // Never shrinks below one row, so an empty window keeps an area that can be dragged
            // and that shows the placeholder text.
            Height = Math.Max(RowHeight, y - body.Y);
            if (!WindowManager.Menu.Open) return;
            if (y == body.Y) Render.TextMid(Widgets.SpriteBatch, "Party frames: no teammates", body, Widgets.Dim, 0.75f);
            Render.Outline(Widgets.SpriteBatch, body, Widgets.Hot(body) ? Widgets.Yellow * 0.6f : Color.White * 0.2f);
        }

        /// <summary>
        /// Draws one player's frame and returns the vertical advance: 36 px plus 19 when any debuff
        /// shows, plus a 4 px gap. Three debuffs give a 55 px frame and an advance of 59. debuffs
        /// counts them all, but they share that single extra row.
        /// </summary>
        private int Frame(Player player, int x, int y, int width)
        {
            int debuffs = 0;
            foreach (int type in player.buffType) if (ShownDebuff(type)) debuffs++;
            var frame = new Rectangle(x, y, width, 36 + (debuffs > 0 ? 19 : 0));
            _frames.Add(frame);
            float alpha = player.dead ? 0.5f : 1f;
            Render.FillSoft(Widgets.SpriteBatch, frame, Color.Black * 0.45f);
            if (Features.Spectate.Target == player.whoAmI) Render.Outline(Widgets.SpriteBatch, frame, Widgets.Yellow * 0.8f);
            var eye = new Rectangle(frame.Right - 21, frame.Y + 18, IconSize, IconSize);
            Actions(player, frame, eye);
            PlayerHeads.Draw(player, new Vector2(frame.X + 18, frame.Y + 18), 0.8f);
            if (!player.dead && !player.HeldItem.IsAir) Render.Item(Widgets.SpriteBatch, player.HeldItem.type, new Rectangle(eye.X, frame.Y + 2, IconSize, IconSize));
            int textX = frame.X + 38;
            // Text area runs from 38 px after the left edge to 26 px before the right edge, which
            // leaves the column for the eye and held-item icons.
            int textWidth = frame.Right - 26 - textX;
            Eye(player, eye);
            int right = textX + textWidth;
            // Stats are laid out from the right: each Stat call returns the new left edge. Life or
            // death text comes first, then defence 4 px further left, then potion sickness 20 px
            // further left, and the name is ellipsized into whatever width remains.
            right = Stat(player.dead ? DeathText(player) : $"{player.statLife}/{player.statLifeMax2}", right, frame.Y, player.dead ? null : GameTextures.Get("Heart"), null, (player.dead ? Widgets.Red : Color.White) * alpha, null);
            if (!player.dead && GameTextures.Get("Extra", 58) is { } shield) { int defense = player.statDefense; right = Stat($"{defense}", right - 4, frame.Y, shield, GameTextures.Frame(shield, 3, 2), Color.White * alpha, $"{defense} {Lang.inter[10].Value}"); }
            int sickness = player.FindBuffIndex(BuffID.PotionSickness);
            if (sickness >= 0) { right -= 20; PotionSickness(player, sickness, new Rectangle(right, frame.Y + 3, IconSize, IconSize)); }
            Render.Text(Widgets.SpriteBatch, Render.Ellipsize(player.name, 0.7f, right - textX - 6), new Vector2(textX, frame.Y + 2), Render.TeamColor(player) * alpha, 0.7f);
            // Math.Max(1, …) avoids dividing by zero, and dead players show empty bars.
            Bar(new Rectangle(textX, frame.Y + 21, textWidth, 8), player.dead ? 0f : (float)player.statLife / Math.Max(1, player.statLifeMax2), Life);
            Bar(new Rectangle(textX, frame.Y + 31, textWidth, 3), player.dead ? 0f : (float)player.statMana / Math.Max(1, player.statManaMax2), Mana);
            // The debuff row starts at frame.Y + 36, inside the 19 extra pixels added above.
            if (debuffs > 0) Debuffs(player, new Rectangle(textX, frame.Y + RowHeight - 4, textWidth, IconSize));
            return frame.Height + 4;
        }

        private static void Actions(Player player, Rectangle frame, Rectangle eye)
        {
            // Gives no actions on your own frame, when spectating is unavailable, or when the
            // mouse is over the eye, which has its own click.
            if (player.whoAmI == Main.myPlayer || !Features.Spectate.Available || !Widgets.Hot(frame) || eye.Contains(Widgets.Mouse)) return;
            Widgets.Tooltip = WindowManager.Menu.Open ? "Right-click to teleport" : "Click to spectate, right-click to teleport";
            // While the menu is open, a left click does not spectate; right-click teleport works
            // only to living players.
            if (Widgets.Click && !WindowManager.Menu.Open) Features.Spectate.Toggle(player.whoAmI);
            if (Widgets.RightClick && !player.dead) Features.PlayerFeatures.TeleportToPlayer(player);
        }

        /// <summary>
        /// Records the eye bounds for Draggable and toggles the inspector for this player.
        /// </summary>
        private void Eye(Player player, Rectangle bounds)
        {
            _eyes.Add(bounds);
            bool inspecting = WindowManager.Inspector.Open && WindowManager.Inspector.Target == player.whoAmI;
            Widgets.Icon(GameTextures.Get(inspecting ? "InventoryTickOff" : "InventoryTickOn"), bounds, color: Widgets.Hot(bounds) ? Widgets.Yellow : Color.White * 0.7f);
            if (!Widgets.Hot(bounds)) return;
            Widgets.Tooltip = inspecting ? "Close inspect" : "Inspect";
            if (!Widgets.Click) return;
            if (inspecting) WindowManager.Hide(WindowManager.Inspector);
            else WindowManager.Inspector.Inspect(player.whoAmI);
        }

        /// <summary>
        /// Rounds the respawn ticks up to whole seconds at 60 ticks per second: 61 ticks shows
        /// "2s", 60 shows "1s".
        /// </summary>
        private static string DeathText(Player player) => player.respawnTimer > 0 ? $"Dead {(player.respawnTimer + 59) / 60}s" : "Dead";

        /// <summary>
        /// Draws text right-aligned at `right`, with an optional 12 px icon 2 px to its left, and
        /// returns the left edge of what it drew. The tooltip hit area spans both the icon and the
        /// text, and there is no tooltip without an icon.
        /// </summary>
        private static int Stat(string text, int right, int y, Texture2D icon, Rectangle? frame, Color color, string tooltip)
        {
            int width = (int)Render.Measure(text, 0.65f).X;
            Render.Text(Widgets.SpriteBatch, text, new Vector2(right - width, y + 3), color, 0.65f);
            if (icon == null) return right - width;
            var bounds = new Rectangle(right - width - 12 - 2, y + 4, 12, 12);
            Widgets.Icon(icon, bounds, frame, color: color);
            if (tooltip != null && Widgets.Hot(new Rectangle(bounds.X, y + 2, right - bounds.X, IconSize))) Widgets.Tooltip = tooltip;
            return bounds.X;
        }

        private static void PotionSickness(Player player, int index, Rectangle bounds)
        {
            Render.Item(Widgets.SpriteBatch, ItemID.HealingPotion, bounds, Color.White * 0.55f);
            Render.Line(Widgets.SpriteBatch, new Vector2(bounds.X, bounds.Bottom), new Vector2(bounds.Right, bounds.Y), Widgets.Red, 2);
            if (Widgets.Hot(bounds)) Widgets.Tooltip = player.buffTime[index] > 0 ? $"{Lang.GetBuffName(BuffID.PotionSickness)}: {BuffBrowser.FormatTime(player.buffTime[index])}" : Lang.GetBuffName(BuffID.PotionSickness);
        }

        /// <summary>
        /// Empty buff slots hold 0; potion sickness is left out because it has its own crossed-out
        /// icon.
        /// </summary>
        private static bool ShownDebuff(int type) => type > 0 && type != BuffID.PotionSickness && Main.debuff[type];

        private static void Debuffs(Player player, Rectangle row)
        {
            // Icons step 18 px and stop when the next one would pass the row's right edge, so
            // further debuffs are not shown. With a 240-wide body the row is 176 px, which fits 9
            // icons.
            for (int x = row.X, i = 0; i < player.buffType.Length && x + IconSize <= row.Right; i++)
            {
                int type = player.buffType[i];
                if (!ShownDebuff(type)) continue;
                var bounds = new Rectangle(x, row.Y, IconSize, IconSize);
                Widgets.Icon(GameTextures.Get("Buff", type), bounds);
                if (Widgets.Hot(bounds)) Widgets.Tooltip = player.buffTime[i] > 0 ? $"{Lang.GetBuffName(type)}: {BuffBrowser.FormatTime(player.buffTime[i])}" : Lang.GetBuffName(type);
                x += IconSize + 2;
            }
        }

        private static void Bar(Rectangle bounds, float fraction, Color color)
        {
            Render.Fill(Widgets.SpriteBatch, bounds, Color.Black * 0.6f);
            // Clamping keeps over-full values, such as life above its maximum, inside the bar.
            Render.Fill(Widgets.SpriteBatch, new Rectangle(bounds.X, bounds.Y, (int)(bounds.Width * MathHelper.Clamp(fraction, 0, 1)), bounds.Height), color);
        }
    }

    /// <summary>
    /// Single registered render-target content holding one head renderer per player slot.
    /// </summary>
    public sealed class PlayerHeads : INeedRenderTargetContent
    {
        private static readonly PlayerHeads Instance = new();
        private readonly PlayerHeadDrawRenderTargetContent[] _heads = new PlayerHeadDrawRenderTargetContent[Main.maxPlayers];
        /// <summary>
        /// Set by Draw, cleared by PrepareRenderTarget; IsReady reports false while a request is
        /// pending.
        /// </summary>
        private bool _anyRequested;

        private PlayerHeads()
        {
            for (int i = 0; i < _heads.Length; i++) _heads[i] = new PlayerHeadDrawRenderTargetContent();
        }

        public static void Install()
        {
            // Removing first means repeated Install calls leave a single registration.
            Main.ContentThatNeedsRenderTargets.Remove(Instance);
            Main.ContentThatNeedsRenderTargets.Add(Instance);
        }

        public static void Uninstall()
        {
            Main.ContentThatNeedsRenderTargets.Remove(Instance);
            Instance.Reset();
        }

        /// <summary>
        /// The first call for a player only requests a head and draws nothing; later calls draw the
        /// last prepared target, centred on `center` through a half-size origin.
        /// </summary>
        public static void Draw(Player player, Vector2 center, float scale = 1f)
        {
            var head = Instance._heads[player.whoAmI];
            head.UsePlayer(player);
            head.UseColor(Main.GetPlayerHeadBordersColor(player));
            head.Request();
            Instance._anyRequested = true;
            if (!head.IsReady) return;
            RenderTarget2D target = head.GetTarget();
            var data = new DrawData
            {
                texture = target,
                position = center,
                sourceRect = target.Bounds,
                color = Color.White,
                origin = new Vector2(target.Width, target.Height) / 2f,
                scale = new Vector2(scale)
            };
            // Applies the player's head dye to the draw, then resets the pixel shader pass so
            // later batch draws are not dyed.
            PlayerDrawHelper.SetShaderForData(player, player.cHead, ref data);
            data.Draw(Widgets.SpriteBatch);
            Main.pixelShader.CurrentTechnique.Passes[0].Apply();
        }

        public bool IsReady => !_anyRequested;

        public void PrepareRenderTarget(GraphicsDevice device, SpriteBatch spriteBatch)
        {
            if (!_anyRequested) return;
            _anyRequested = false;
            // Every slot is prepared, not only the slots that were requested.
            for (int i = 0; i < _heads.Length; i++)
            {
                Player player = Main.player[i];
                int direction = player.direction;
                // Forces each player to face right while the head renders. The finally block
                // restores the real direction, and the empty catch lets one failing head leave the
                // others running.
                player.direction = 1;
                try { _heads[i].PrepareRenderTarget(device, spriteBatch); }
                catch (Exception) { }
                finally { player.direction = direction; }
            }
        }

        public void Reset()
        {
            _anyRequested = false;
            foreach (var head in _heads) head.Reset();
        }
    }
}
