// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds Main's drawing: camera, zoom, a plain world draw, the fullscreen map and the interface layers.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terraria.GameContent;
using Terraria.GameContent.Events;
using Terraria.GameInput;
using Terraria.ID;
using Terraria.ModLoader;
using Terraria.UI;

namespace Terraria;

public partial class Main
{
    private Texture2D _mapTexture;
    private int _mapAge;

    protected override void Draw(GameTime gameTime)
    {
        DoDraw(gameTime);
        base.Draw(gameTime);
    }

    /// <summary>One frame: render targets, camera, zoom, world (or fullscreen map), then the interface layers.</summary>
    protected void DoDraw(GameTime gameTime)
    {
        foreach (INeedRenderTargetContent content in ContentThatNeedsRenderTargets.ToArray())
        {
            content.PrepareRenderTarget(GraphicsDevice, spriteBatch);
        }

        GraphicsDevice.SetRenderTarget(null);
        // On the menu the screen is only cleared to black, with neither menu nor interface drawn,
        // where Terraria draws its title screen.
        if (gameMenu)
        {
            GraphicsDevice.Clear(Color.Black);
            return;
        }

        DoDraw_UpdateCameraPosition();
        GameZoomTarget = MathHelper.Clamp(GameZoomTarget, 1f, 2f);
        GameViewMatrix.Zoom = new Vector2(GameZoomTarget);

        // The sky is one flat colour, blended from night to day by SkyBrightness and tinted by a
        // sandstorm; Terraria draws sky and background textures.
        GraphicsDevice.Clear(SkyColor());
        if (mapFullscreen)
        {
            DrawFullscreenMap();
        }
        else
        {
            DrawWorld();
        }

        DrawInterface();
    }

    /// <summary>Centres the screen on the local player, kept inside the world.</summary>
    public static void DoDraw_UpdateCameraPosition()
    {
        Player local = LocalPlayer;
        // Follows the player with no smoothing or camera modifiers and clamps only to the world's
        // outer edge; Terraria also keeps a border of edge tiles off screen.
        Vector2 position = local.Center - new Vector2(screenWidth, screenHeight) / 2f;
        position.X = MathHelper.Clamp(position.X, 0f, Math.Max(0f, maxTilesX * 16f - screenWidth));
        position.Y = MathHelper.Clamp(position.Y, 0f, Math.Max(0f, maxTilesY * 16f - screenHeight));
        screenPosition = Utils.Floor(position);
    }

    /// <summary>Brightness of the open sky: full by day, dim at night, ramping at dawn and dusk, dulled by clouds.</summary>
    public static float SkyBrightness()
    {
        float light;
        if (dayTime)
        {
            double edge = Math.Min(time, dayLength - time);
            light = 0.35f + 0.65f * (float)Math.Min(1.0, edge / 5400.0);
        }
        else
        {
            light = 0.22f;
        }

        return light * (1f - 0.35f * cloudAlpha);
    }

    private static Color SkyColor()
    {
        Color day = new(110, 160, 240);
        Color night = new(12, 16, 40);
        float t = (SkyBrightness() - 0.22f) / 0.78f;
        Color sky = Color.Lerp(night, day, MathHelper.Clamp(t, 0f, 1f));
        if (Sandstorm.Happening)
        {
            sky = Color.Lerp(sky, new Color(200, 170, 110), 0.4f * Sandstorm.Severity);
        }

        return sky;
    }

    /// <summary>The world area the game view shows, in world pixels.</summary>
    private static Rectangle VisibleWorld()
    {
        Matrix inverse = Matrix.Invert(GameViewMatrix.TransformationMatrix);
        Vector2 a = Vector2.Transform(Vector2.Zero, inverse) + screenPosition;
        Vector2 b = Vector2.Transform(new Vector2(screenWidth, screenHeight), inverse) + screenPosition;
        return new Rectangle((int)a.X, (int)a.Y, (int)(b.X - a.X) + 1, (int)(b.Y - a.Y) + 1);
    }

    private static void Block(Vector2 world, int width, int height, Color color)
    {
        spriteBatch.Draw(Placeholders.Pixel, new Rectangle((int)(world.X - screenPosition.X), (int)(world.Y - screenPosition.Y), width, height), color);
    }

    /// <summary>
    /// Tiles, walls, liquids, NPCs and projectiles are drawn as flat coloured rectangles lit per
    /// tile, where Terraria draws their textures.
    /// </summary>
    private void DrawWorld()
    {
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None,
            RasterizerState.CullNone, null, GameViewMatrix.TransformationMatrix);
        Rectangle view = VisibleWorld();
        int x0 = Math.Max(0, view.Left / 16 - 1);
        int x1 = Math.Min(maxTilesX, view.Right / 16 + 2);
        int y0 = Math.Max(0, view.Top / 16 - 1);
        int y1 = Math.Min(maxTilesY, view.Bottom / 16 + 2);
        for (int x = x0; x < x1; x++)
        {
            for (int y = y0; y < y1; y++)
            {
                Tile t = tile[x, y];
                Color light = Lighting.GetColor(x, y);
                var at = new Vector2(x * 16, y * 16);
                if (t.WallType > 0 && !(t.HasTile && WorldGen.SolidTile(x, y)))
                {
                    Block(at, 16, 16, Multiply(new Color(70, 50, 35), light));
                }

                if (t.HasTile)
                {
                    DrawTile(x, y, t, at, light);
                }

                if (t.LiquidAmount > 0)
                {
                    int h = Math.Max(1, t.LiquidAmount * 16 / 255);
                    Color liquid = t.LiquidType == 1 ? new Color(250, 110, 20) : new Color(40, 90, 220);
                    Block(at + new Vector2(0, 16 - h), 16, h, Multiply(liquid, light) * (t.LiquidType == 1 ? 0.95f : 0.6f));
                }
            }
        }

        DrawWeather(view);
        for (int i = 0; i < maxItems; i++)
        {
            Item it = item[i];
            if (it.active && it.type > 0)
            {
                GetItemDrawFrame(it.type, out Texture2D texture, out Rectangle frame);
                // Stretches the sprite frame to the item's hitbox; Terraria draws items at their
                // texture's size.
                spriteBatch.Draw(texture, new Rectangle((int)(it.position.X - screenPosition.X), (int)(it.position.Y - screenPosition.Y), it.width, it.height),
                    frame, LightAt(it.Center));
            }
        }

        // With Hunter, each active NPC is drawn in its own colour inside a red outline, ignoring
        // light; Terraria tints them red instead.
        bool hunter = LocalPlayer.detectCreature;
        for (int i = 0; i < maxNPCs; i++)
        {
            NPC n = npc[i];
            if (n.active)
            {
                Color color = n.type switch
                {
                    NPCID.BlueSlime => new Color(70, 110, 255),
                    NPCID.GreenSlime => new Color(80, 200, 90),
                    _ => Placeholders.ColorOf(7919 * (n.type + 11)),
                };
                if (hunter)
                {
                    Outline(n.position, n.width, n.height, new Color(255, 80, 80));
                }

                Block(n.position, n.width, n.height, hunter ? color : Multiply(color, LightAt(n.Center)));
            }
        }

        for (int i = 0; i < maxPlayers; i++)
        {
            Player p = player[i];
            if (p.active && !p.dead)
            {
                PlayerRenderer.DrawPlayer(Camera, p, p.position, 0f, Vector2.Zero, 0f, 1f);
            }
        }

        for (int i = 0; i < maxProjectiles; i++)
        {
            Projectile pr = projectile[i];
            if (pr.active)
            {
                Block(pr.position, Math.Max(2, pr.width), Math.Max(2, pr.height), Placeholders.ColorOf(104729 * (pr.type + 3)));
            }
        }

        Dust.DrawAll(spriteBatch);
        Gore.DrawAll(spriteBatch);
        for (int i = 0; i < combatText.Length; i++)
        {
            CombatText text = combatText[i];
            if (text.active)
            {
                Utils.DrawBorderString(spriteBatch, text.text, text.position - screenPosition, text.color, text.scale);
            }
        }

        spriteBatch.End();
    }

    private static void Outline(Vector2 world, int width, int height, Color color)
    {
        Block(world - new Vector2(2, 2), width + 4, 2, color);
        Block(world + new Vector2(-2, height), width + 4, 2, color);
        Block(world - new Vector2(2, 0), 2, height, color);
        Block(world + new Vector2(width, 0), 2, height, color);
    }

    private static void DrawTile(int x, int y, Tile t, Vector2 at, Color light)
    {
        Color color = TileColor(t.TileType);
        switch (t.TileType)
        {
            case WorldGen.ChestTile:
                // Spelunker lights chests fully and draws meteorite unlit; Terraria instead makes
                // treasure tiles glow and sparkle.
                light = LocalPlayer.findTreasure ? Color.White : light;
                Block(at, 16, 16, Multiply(new Color(160, 110, 40), light));
                Block(at + new Vector2(0, 6), 16, 2, Multiply(new Color(230, 200, 80), light));
                break;
            case WorldGen.MeteoriteTile when LocalPlayer.findTreasure:
                Block(at, 16, 16, color);
                break;
            case WorldGen.OpenDoorTile:
                Block(at + new Vector2(6, 0), 4, 16, Multiply(color, light));
                break;
            case WorldGen.PlatformTile:
            case WorldGen.PressurePlateTile:
                Block(at, 16, 4, Multiply(color, light));
                break;
            default:
                Block(at, 16, 16, Multiply(color, light));
                if (t.TileType == WorldGen.GrassTile && (y == 0 || !tile[x, y - 1].HasTile))
                {
                    Block(at, 16, 4, Multiply(new Color(60, 200, 60), light));
                }

                break;
        }
    }

    public static Color TileColor(ushort type) => type switch
    {
        WorldGen.DirtTile => new Color(151, 107, 75),
        WorldGen.StoneTile => new Color(128, 128, 128),
        WorldGen.GrassTile => new Color(151, 107, 75),
        WorldGen.ClosedDoorTile or WorldGen.OpenDoorTile or WorldGen.PlatformTile => new Color(170, 120, 70),
        WorldGen.ChestTile => new Color(160, 110, 40),
        WorldGen.MeteoriteTile => new Color(140, 60, 90),
        WorldGen.SandTile => new Color(210, 190, 120),
        WorldGen.CorruptGrassTile => new Color(110, 90, 150),
        WorldGen.EbonstoneTile => new Color(100, 80, 130),
        _ => Placeholders.ColorOf(type * 31 + 7),
    };

    private static Color Multiply(Color color, Color light) =>
        new(color.R * light.R / 255, color.G * light.G / 255, color.B * light.B / 255, color.A);

    private static Color LightAt(Vector2 world)
    {
        Color light = Lighting.GetColor((int)(world.X / 16f), (int)(world.Y / 16f));
        return new Color(Math.Max(light.R, (byte)60), Math.Max(light.G, (byte)60), Math.Max(light.B, (byte)60));
    }

    private static void DrawWeather(Rectangle view)
    {
        if (!raining && !Sandstorm.Happening)
        {
            return;
        }

        var random = new Random((int)(time / 4));
        int drops = raining ? (int)(200 * Math.Max(0.2f, maxRaining)) : 0;
        for (int i = 0; i < drops; i++)
        {
            var at = new Vector2(view.Left + random.Next(view.Width), view.Top + random.Next(view.Height));
            if (at.Y < WorldGen.Skyline((int)(at.X / 16f)) * 16)
            {
                Block(at, 2, 10, new Color(150, 170, 255) * 0.6f);
            }
        }

        if (Sandstorm.Happening)
        {
            int grains = (int)(300 * Sandstorm.Severity);
            for (int i = 0; i < grains; i++)
            {
                var at = new Vector2(view.Left + random.Next(view.Width), view.Top + random.Next(view.Height));
                if (at.Y < WorldGen.Skyline((int)(at.X / 16f)) * 16)
                {
                    Block(at, 3, 2, new Color(220, 190, 120) * 0.7f);
                }
            }
        }
    }

    /// <summary>The revealed tiles of Main.Map by their stored light, centred on mapFullscreenPos.</summary>
    private void DrawFullscreenMap()
    {
        if (_mapTexture == null || refreshMap || Map.Dirty && ++_mapAge >= 20)
        {
            _mapTexture ??= new Texture2D(GraphicsDevice, Math.Max(1, maxTilesX), Math.Max(1, maxTilesY));
            _mapTexture.SetData(Map.ToColors());
            Map.Dirty = false;
            refreshMap = false;
            _mapAge = 0;
        }

        GraphicsDevice.Clear(new Color(10, 10, 20));
        float scale = mapFullscreenScale;
        Vector2 origin = new Vector2(screenWidth, screenHeight) / 2f - mapFullscreenPos * scale;
        spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None,
            RasterizerState.CullNone, null, UIScaleMatrix);
        spriteBatch.Draw(_mapTexture, origin, null, Color.White, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
        for (int i = 0; i < maxPlayers; i++)
        {
            Player p = player[i];
            if (p.active && (i == myPlayer || p.team == LocalPlayer.team))
            {
                // Players show as plain squares, the local one white and teammates in their team
                // colour; Terraria draws their heads.
                Vector2 at = origin + p.Center / 16f * scale;
                Color color = i == myPlayer ? Color.White : teamColor[p.team];
                spriteBatch.Draw(Placeholders.Pixel, new Rectangle((int)at.X - 4, (int)at.Y - 4, 8, 8), color);
            }
        }

        Utils.DrawBorderString(spriteBatch, "Map (M or Escape closes; drag pans, wheel zooms)", new Vector2(12, screenHeight - 30), Color.White, 0.8f);
        spriteBatch.End();
    }

    /// <summary>The vanilla layers; the plug-in's system may add to the list before each is drawn.</summary>
    private void DrawInterface()
    {
        // Only five of tModLoader's vanilla layers exist, so a mod that searches the list for any
        // other vanilla layer name finds none and must handle a missing index.
        var layers = new List<GameInterfaceLayer>
        {
            new LegacyGameInterfaceLayer("Vanilla: Interface Logic 1", () => true, InterfaceScaleType.UI),
            new LegacyGameInterfaceLayer("Vanilla: Entity Health Bars", DrawHealthBars, InterfaceScaleType.Game),
            new LegacyGameInterfaceLayer("Vanilla: Resource Bars", DrawResourceBars, InterfaceScaleType.UI),
            new LegacyGameInterfaceLayer("Vanilla: Hotbar", DrawHotbar, InterfaceScaleType.UI),
            new LegacyGameInterfaceLayer("Vanilla: Mouse Text", DrawMouseText, InterfaceScaleType.UI),
        };
        SystemLoader.ModifyInterfaceLayers(layers);
        // The interface reads the cursor in interface space: the pointer over UIScale, never flipped.
        // The world's values are put back after.
        var (worldX, worldY) = (mouseX, mouseY);
        (mouseX, mouseY) = ((int)(_oldMouse.X / UIScale), (int)(_oldMouse.Y / UIScale));
        foreach (GameInterfaceLayer layer in layers)
        {
            if (!layer.Active)
            {
                continue;
            }

            Matrix matrix = layer.ScaleType switch
            {
                InterfaceScaleType.Game => GameViewMatrix.TransformationMatrix,
                InterfaceScaleType.UI => UIScaleMatrix,
                _ => Matrix.Identity,
            };
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None,
                RasterizerState.CullCounterClockwise, null, matrix);
            bool next = layer.Draw();
            spriteBatch.End();
            if (!next)
            {
                break;
            }
        }

        if (_mouseText != null)
        {
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None,
                RasterizerState.CullCounterClockwise, null, UIScaleMatrix);
            DrawMouseText();
            spriteBatch.End();
        }

        (mouseX, mouseY) = (worldX, worldY);
    }

    /// <summary>
    /// Draws plain black and green bars with no frame; Terraria's bars change colour as health
    /// drops.
    /// </summary>
    private static bool DrawHealthBars()
    {
        if (mapFullscreen)
        {
            return true;
        }

        for (int i = 0; i < maxNPCs; i++)
        {
            NPC n = npc[i];
            if (n.active && n.life < n.lifeMax && n.lifeMax > 0)
            {
                var at = new Vector2(n.Center.X - 16, n.position.Y + n.height + 6);
                Block(at, 32, 4, Color.Black * 0.7f);
                Block(at, 32 * Math.Max(0, n.life) / n.lifeMax, 4, Color.LimeGreen);
            }
        }

        return true;
    }

    private static bool DrawResourceBars()
    {
        // Life, mana and the raw time counter are drawn as text; Terraria draws hearts and stars,
        // and shows a clock only with certain accessories.
        Player local = LocalPlayer;
        int right = (int)(PlayerInput.RealScreenWidth / UIScale) - 20;
        string life = $"Life {local.statLife}/{local.statLifeMax2}";
        string mana = $"Mana {local.statMana}/{local.statManaMax2}";
        Utils.DrawBorderString(spriteBatch, life, new Vector2(right - FontAssets.MouseText.Value.MeasureString(life).X, 12), new Color(255, 120, 120), 1f);
        Utils.DrawBorderString(spriteBatch, mana, new Vector2(right - FontAssets.MouseText.Value.MeasureString(mana).X, 36), new Color(120, 150, 255), 1f);
        string clock = $"{(dayTime ? "Day" : "Night")} {(int)time}";
        Utils.DrawBorderString(spriteBatch, clock, new Vector2(right - FontAssets.MouseText.Value.MeasureString(clock).X, 60), Color.White, 0.8f);
        return true;
    }

    private static bool DrawHotbar()
    {
        Player local = LocalPlayer;
        // Ten fixed-size slots, with no enlarged selected slot and no item name above them, unlike
        // Terraria's hotbar.
        for (int i = 0; i < 10; i++)
        {
            var slot = new Rectangle(20 + i * 52, 20, 48, 48);
            Texture2D back = (i == local.selectedItem ? TextureAssets.InventoryBack14 : TextureAssets.InventoryBack).Value;
            spriteBatch.Draw(back, slot, Color.White * 0.85f);
            Item held = local.inventory[i];
            if (held != null && !held.IsAir)
            {
                GetItemDrawFrame(held.type, out Texture2D texture, out Rectangle frame);
                spriteBatch.Draw(texture, new Rectangle(slot.X + 8, slot.Y + 8, 32, 32), frame, Color.White);
                if (held.stack > 1)
                {
                    Utils.DrawBorderString(spriteBatch, held.stack.ToString(), new Vector2(slot.X + 6, slot.Bottom - 20), Color.White, 0.7f);
                }
            }

            Utils.DrawBorderString(spriteBatch, ((i + 1) % 10).ToString(), new Vector2(slot.X + 4, slot.Y + 2), Color.White, 0.6f);
        }

        return true;
    }

    private static bool DrawMouseText()
    {
        if (_mouseText == null)
        {
            return true;
        }

        // Plain white text with no rarity colour or tooltip lines, unlike Terraria's mouse text.
        Vector2 at = new Vector2(mouseX, mouseY) + new Vector2(16, 16);
        Utils.DrawBorderString(spriteBatch, _mouseText, at, Color.White, 1f);
        _mouseText = null;
        return true;
    }
}
