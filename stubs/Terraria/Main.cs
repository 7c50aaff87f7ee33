// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds Main's world-side state and the update loop (input, entities, time, weather).
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ReLogic.Content;
using Terraria.Audio;
using Terraria.GameContent;
using Terraria.GameContent.Events;
using Terraria.GameInput;
using Terraria.Graphics;
using Terraria.Graphics.Renderers;
using Terraria.ID;
using Terraria.Utilities;

namespace Terraria;

public partial class Main : Game
{
    public const double dayLength = 54000.0;
    public const double nightLength = 32400.0;
    public const int maxDust = 6000;
    public const int maxGore = 600;
    /// <summary>
    /// Terraria allows 8000 chests in a world; this stub holds only 1000 chest slots.
    /// </summary>
    public const int maxChests = 1000;

    public static Main instance;
    public static SpriteBatch spriteBatch;
    public static AssetRepository Assets;
    public static Effect pixelShader;
    public static List<INeedRenderTargetContent> ContentThatNeedsRenderTargets = new();
    public static LegacyPlayerRenderer PlayerRenderer = new();
    public static Camera Camera = new();
    public static SpriteViewMatrix GameViewMatrix = new();

    /// <summary>Folder the plug-in keeps its files in; tests point it at a temporary one.</summary>
    public static string SavePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Terraria");

    public static UnifiedRandom rand = new();
    public static bool gameMenu = true;
    public static int netMode;
    public static bool expertMode;
    public static int worldID;
    public static string worldName = "";

    // Screen, camera and zoom.
    public static int screenWidth = 1280;
    public static int screenHeight = 800;
    public static Vector2 screenPosition;
    public static int offScreenRange = 192;
    public static float GameZoomTarget = 1f;
    public static float UIScale = 1f;
    public static Matrix UIScaleMatrix => Matrix.CreateScale(UIScale, UIScale, 1f);

    // Input.
    public static int mouseX;
    public static int mouseY;
    public static bool mouseLeft;
    public static bool mouseRight;
    public static bool mouseLeftRelease;
    public static bool mouseRightRelease;
    public static KeyboardState keyState;
    public static KeyboardState oldKeyState;
    public static bool blockInput;
    public static bool inputTextEnter;
    public static bool inputTextEscape;

    /// <summary>The cursor in world pixels: the inverse of the game view around screenPosition.</summary>
    public static Vector2 MouseWorld
    {
        get
        {
            float y = LocalPlayer.gravDir == -1f ? screenHeight - mouseY : mouseY;
            Vector2 view = Vector2.Transform(new Vector2(mouseX, y), Matrix.Invert(GameViewMatrix.TransformationMatrix));
            return view + screenPosition;
        }
    }

    // World.
    public static Tile[,] tile = new Tile[0, 0];
    public static int maxTilesX;
    public static int maxTilesY;
    public static int spawnTileX;
    public static int spawnTileY;
    public static Chest[] chest = new Chest[maxChests];
    public static Dust[] dust = Dust.MakeArray(maxDust + 1);
    public static Gore[] gore = Gore.MakeArray(maxGore + 1);
    public static WorldMap Map = new(0, 0);
    public static bool refreshMap;
    public static bool mapFullscreen;
    public static Vector2 mapFullscreenPos;
    public static float mapFullscreenScale = 4f;

    // Time and weather.
    public static double time = 13500.0;
    public static bool dayTime = true;
    public static int moonPhase;
    public static bool raining;
    public static int rainTime;
    public static float maxRaining;
    public static float cloudAlpha;
    public static bool slimeRain;
    public static double slimeRainTime;
    public static int invasionType;
    public static int invasionSize;

    private static readonly List<char> _typed = new();
    private static int _revealTick;
    private static string _mouseText;
    private readonly GraphicsDeviceManager _graphics;
    private readonly bool _multiplayer;
    private MouseState _oldMouse;
    private int _mapDragX;
    private int _mapDragY;
    private int _teammateTimer;
    private readonly float[] _teammateOffset = new float[3];

    public Main(bool multiplayer = false)
    {
        instance = this;
        _multiplayer = multiplayer;
        _graphics = new GraphicsDeviceManager(this)
        {
            PreferredBackBufferWidth = screenWidth,
            PreferredBackBufferHeight = screenHeight,
        };
        IsMouseVisible = true;
        Window.Title = multiplayer ? "Terraria (stand-in, multiplayer client)" : "Terraria (stand-in)";
        Window.TextInput += (_, e) =>
        {
            char c = e.Key == Keys.Back ? '\b' : e.Character;
            if (c == '\b' || !char.IsControl(c))
            {
                _typed.Add(c);
            }
        };
    }

    protected override void LoadContent()
    {
        spriteBatch = new SpriteBatch(GraphicsDevice);
        pixelShader = new BasicEffect(GraphicsDevice) { TextureEnabled = true, VertexColorEnabled = true };
        Placeholders.Load(GraphicsDevice);
        Assets = new AssetRepository(GraphicsDevice);
        UpdateScreenSize();
        WorldGen.GenerateWorld(_multiplayer);
    }

    protected override void Update(GameTime gameTime)
    {
        DoUpdate(ref gameTime);
        base.Update(gameTime);
    }

    /// <summary>One game tick. Hooked by the plug-in.</summary>
    protected void DoUpdate(ref GameTime gameTime)
    {
        UpdateScreenSize();
        Lighting.Clear();
        UpdateInput();
        if (gameMenu)
        {
            _typed.Clear();
            return;
        }

        UpdateViewZoomKeys();
        MoveTeammates();
        for (int i = 0; i < maxPlayers; i++)
        {
            if (player[i].active)
            {
                player[i].Update(i);
            }
        }

        UpdateWheel();
        for (int i = 0; i < maxNPCs; i++)
        {
            if (npc[i].active)
            {
                npc[i].UpdateNPC(i);
            }
        }

        for (int i = 0; i < maxProjectiles; i++)
        {
            if (projectile[i].active)
            {
                projectile[i].Update(i);
            }
        }

        for (int i = 0; i < maxItems; i++)
        {
            if (item[i].active)
            {
                item[i].UpdateItem(i);
            }
        }

        Dust.UpdateDust();
        Gore.UpdateGore();
        CombatText.UpdateCombatText();
        NPC.SpawnNPC();
        UpdateTime();
        UpdateWeather();
        RevealAroundPlayers();
        _typed.Clear();
    }

    /// <summary>Zoom keys '-' and '=' move the zoom target, which stays inside the game's bounds.</summary>
    public void UpdateViewZoomKeys()
    {
        if (!TypingBlocked())
        {
            if (keyState.IsKeyDown(Keys.OemMinus))
            {
                GameZoomTarget -= 0.02f;
            }

            if (keyState.IsKeyDown(Keys.OemPlus))
            {
                GameZoomTarget += 0.02f;
            }
        }

        GameZoomTarget = MathHelper.Clamp(GameZoomTarget, 1f, 2f);
    }

    private static bool TypingBlocked() => blockInput || PlayerInput.WritingText;

    private static bool Pressed(Keys key) => keyState.IsKeyDown(key) && !oldKeyState.IsKeyDown(key);

    private void UpdateScreenSize()
    {
        if (GraphicsDevice == null)
        {
            return;
        }

        screenWidth = GraphicsDevice.Viewport.Width;
        screenHeight = GraphicsDevice.Viewport.Height;
        PlayerInput.RealScreenWidth = screenWidth;
        PlayerInput.RealScreenHeight = screenHeight;
    }

    /// <summary>Device input into the mouse fields, the keyboard state and the local player's controls.</summary>
    private void UpdateInput()
    {
        MouseState mouse = Mouse.GetState();
        oldKeyState = keyState;
        keyState = Keyboard.GetState();
        mouseLeftRelease = !mouseLeft;
        mouseRightRelease = !mouseRight;
        mouseLeft = mouse.LeftButton == ButtonState.Pressed;
        mouseRight = mouse.RightButton == ButtonState.Pressed;
        mouseX = mouse.X;
        int y = mouse.Y;
        PlayerInput.ScrollWheelDelta = mouse.ScrollWheelValue - _oldMouse.ScrollWheelValue;
        _oldMouse = mouse;
        bool typing = TypingBlocked();
        PlayerInput.WritingText = false;
        if (gameMenu)
        {
            mouseY = y;
            return;
        }

        Player local = LocalPlayer;
        mouseY = local.gravDir == -1f ? screenHeight - y : y;
        bool overInterface = local.mouseInterface;
        local.mouseInterface = false;

        bool keys = !typing;
        if (keys && Pressed(Keys.M))
        {
            ToggleFullscreenMap();
        }

        if (keys && mapFullscreen && Pressed(Keys.Escape))
        {
            mapFullscreen = false;
        }

        bool playing = keys && !mapFullscreen;
        local.controlLeft = playing && keyState.IsKeyDown(Keys.A);
        local.controlRight = playing && keyState.IsKeyDown(Keys.D);
        local.controlJump = playing && keyState.IsKeyDown(Keys.Space);
        local.controlDown = playing && keyState.IsKeyDown(Keys.S);
        local.controlUp = playing && keyState.IsKeyDown(Keys.W);
        local.controlUseItem = mouseLeft && !overInterface && !mapFullscreen && IsActive;
        if (playing)
        {
            for (int i = 0; i < 10; i++)
            {
                if (Pressed(i == 9 ? Keys.D0 : Keys.D1 + i))
                {
                    local.selectedItem = i;
                }
            }
        }

        if (mapFullscreen && mouseLeft && !overInterface)
        {
            mapFullscreenPos -= new Vector2(mouse.X - _mapDragX, mouse.Y - _mapDragY) / mapFullscreenScale;
        }

        (_mapDragX, _mapDragY) = (mouse.X, mouse.Y);
    }

    /// <summary>After the players ran (and the plug-in could consume it), the wheel scrolls the hotbar or zooms the map.</summary>
    private static void UpdateWheel()
    {
        int delta = PlayerInput.ScrollWheelDelta;
        if (delta == 0 || TypingBlocked())
        {
            return;
        }

        if (mapFullscreen)
        {
            mapFullscreenScale = MathHelper.Clamp(mapFullscreenScale * (delta > 0 ? 1.25f : 0.8f), 0.5f, 16f);
            return;
        }

        Player local = LocalPlayer;
        if (local.itemAnimation == 0)
        {
            local.selectedItem = ((local.selectedItem + (delta > 0 ? -1 : 1)) % 10 + 10) % 10;
        }
    }

    private static void ToggleFullscreenMap()
    {
        mapFullscreen = !mapFullscreen;
        if (mapFullscreen)
        {
            mapFullscreenPos = LocalPlayer.Center / 16f;
            refreshMap = true;
        }

        SoundEngine.PlaySound(mapFullscreen ? SoundID.MenuOpen : SoundID.MenuClose);
    }

    /// <summary>In the multiplayer-client world the two teammates wander near the local player.</summary>
    private void MoveTeammates()
    {
        if (netMode != NetmodeID.MultiplayerClient)
        {
            return;
        }

        Player local = LocalPlayer;
        if (--_teammateTimer <= 0)
        {
            _teammateTimer = 180 + rand.Next(120);
            for (int i = 1; i <= 2; i++)
            {
                _teammateOffset[i] = rand.Next(-160, 161);
            }
        }

        for (int i = 1; i <= 2; i++)
        {
            Player mate = player[i];
            if (!mate.active || i == myPlayer)
            {
                continue;
            }

            float dx = local.Center.X + _teammateOffset[i] - mate.Center.X;
            mate.controlLeft = dx < -24f;
            mate.controlRight = dx > 24f;
            bool stuck = (mate.controlLeft || mate.controlRight) && mate.velocity.X == 0f;
            mate.controlJump = stuck || Math.Abs(dx) > 600f && mate.velocity.Y == 0f;
            mate.controlUseItem = false;
            if (Math.Abs(dx) > 1600f)
            {
                mate.position = local.position + new Vector2(_teammateOffset[i], -32f);
                mate.velocity = Vector2.Zero;
            }
        }
    }

    private static void UpdateTime()
    {
        // The clock moves exactly one unit per tick here. Terraria scales the step by its day
        // rate, which effects such as the Enchanted Sundial raise to fast-forward time.
        time += 1.0;
        if (dayTime && time >= dayLength)
        {
            time = 0.0;
            dayTime = false;
        }
        else if (!dayTime && time >= nightLength)
        {
            time = 0.0;
            dayTime = true;
            moonPhase = (moonPhase + 1) % 8;
        }
    }

    private static void UpdateWeather()
    {
        if (raining)
        {
            if (--rainTime <= 0)
            {
                StopRain();
            }
        }

        float cloudTarget = raining ? maxRaining : 0f;
        cloudAlpha += Math.Sign(cloudTarget - cloudAlpha) * Math.Min(0.001f, Math.Abs(cloudTarget - cloudAlpha));

        if (slimeRain)
        {
            slimeRainTime -= 1.0;
            if (slimeRainTime <= 0.0)
            {
                StopSlimeRain(true);
            }
            else if (netMode != NetmodeID.MultiplayerClient && rand.Next(90) == 0)
            {
                SpawnNear(NPCID.BlueSlime, fromSky: true);
            }
        }

        if (invasionType != 0)
        {
            UpdateInvasion();
        }

        Sandstorm.UpdateTime();
    }

    public static void StartRain()
    {
        raining = true;
        rainTime = rand.Next(3600, 18000);
        maxRaining = 0.4f + rand.NextFloat() * 0.5f;
    }

    public static void StopRain()
    {
        raining = false;
        rainTime = 0;
    }

    public static void StartSlimeRain(bool announce = true)
    {
        if (slimeRain)
        {
            return;
        }

        slimeRain = true;
        slimeRainTime = rand.Next(32400, 54000);
        if (announce)
        {
            SoundEngine.PlaySound(SoundID.Item);
        }
    }

    public static void StopSlimeRain(bool announce = true)
    {
        if (!slimeRain)
        {
            return;
        }

        slimeRain = false;
        slimeRainTime = 0.0;
        if (announce)
        {
            SoundEngine.PlaySound(SoundID.Item);
        }
    }

    /// <summary>Starts an invasion of the given type when none is running; its size counts the invaders still to come.</summary>
    public static bool StartInvasion(int type = 1)
    {
        if (invasionType != 0 || type <= 0)
        {
            return false;
        }

        invasionType = type;
        invasionSize = 40 + 20 * Math.Max(1, player.Count(p => p.active));
        return true;
    }

    private static readonly List<int> _invaders = new();

    private static void UpdateInvasion()
    {
        _invaders.RemoveAll(slot => !npc[slot].active);
        if (invasionSize <= 0)
        {
            if (_invaders.Count == 0)
            {
                invasionType = 0;
                invasionSize = 0;
            }

            return;
        }

        if (netMode != NetmodeID.MultiplayerClient && _invaders.Count < 4 && rand.Next(120) == 0)
        {
            int slot = SpawnNear(NPCID.Zombie, fromSky: false);
            if (slot < maxNPCs)
            {
                _invaders.Add(slot);
                invasionSize--;
            }
        }
    }

    /// <summary>Spawns an NPC off to one side of the local player (or above it) and returns the slot.</summary>
    private static int SpawnNear(int type, bool fromSky)
    {
        Player local = LocalPlayer;
        int side = rand.Next(2) == 0 ? -1 : 1;
        int x = (int)local.Center.X + side * rand.Next(fromSky ? 0 : 500, fromSky ? 400 : 700);
        x = Math.Clamp(x, 32, maxTilesX * 16 - 32);
        int y = fromSky ? Math.Max(32, (int)local.position.Y - 500) : WorldGen.SurfaceY(x / 16) * 16 - 4;
        return NPC.NewNPC(WorldGen.Source, x, y, type);
    }

    /// <summary>Reveals the map around each active player by the light at each tile.</summary>
    private static void RevealAroundPlayers()
    {
        if (++_revealTick % 6 != 0)
        {
            return;
        }

        const int radius = 28;
        for (int i = 0; i < maxPlayers; i++)
        {
            Player p = player[i];
            if (!p.active || i != myPlayer && p.team != LocalPlayer.team)
            {
                continue;
            }

            int cx = (int)(p.Center.X / 16f);
            int cy = (int)(p.Center.Y / 16f);
            for (int x = Math.Max(0, cx - radius); x < Math.Min(maxTilesX, cx + radius); x++)
            {
                for (int y = Math.Max(0, cy - radius); y < Math.Min(maxTilesY, cy + radius); y++)
                {
                    Vector3 light = Lighting.GetLight(x, y);
                    float level = Math.Max(light.X, Math.Max(light.Y, light.Z));
                    if (level > 0.05f)
                    {
                        Map.Update(x, y, (byte)Math.Min(255f, level * 255f));
                    }
                }
            }
        }
    }

    // Game-loop helpers the plug-in calls.

    /// <summary>The old text with this frame's typed characters applied; Enter and Escape end the entry.</summary>
    public static string GetInputText(string oldString, bool allowMultiLine = false)
    {
        inputTextEnter = Pressed(Keys.Enter);
        inputTextEscape = Pressed(Keys.Escape);
        string text = oldString ?? "";
        foreach (char c in _typed)
        {
            if (c == '\b')
            {
                text = text.Length > 0 ? text[..^1] : text;
            }
            else
            {
                text += c;
            }
        }

        _typed.Clear();
        return text;
    }

    /// <summary>Text comes through the window's TextInput event, so there is no input method to switch on.</summary>
    public void HandleIME()
    {
        PlayerInput.WritingText = true;
    }

    public static void clrInput()
    {
        _typed.Clear();
        inputTextEnter = false;
        inputTextEscape = false;
    }

    /// <summary>Queues a tooltip drawn at the cursor after the interface layers.</summary>
    public void MouseText(string cursorText, int rare = 0)
    {
        _mouseText = cursorText;
    }

    /// <summary>
    /// Item and NPC art come from generated placeholder textures here rather than from Terraria's
    /// content files.
    /// </summary>
    public void LoadItem(int i) => Placeholders.LoadItem(GraphicsDevice, i);

    public void LoadNPC(int i) => Placeholders.LoadNpc(GraphicsDevice, i);

    /// <summary>
    /// The frame is always the whole texture in this stub. Terraria picks the current frame for
    /// items with animated sprites, so their frame is smaller than the texture.
    /// </summary>
    public static void GetItemDrawFrame(int item, out Texture2D itemTexture, out Rectangle itemFrame)
    {
        instance.LoadItem(item);
        itemTexture = TextureAssets.Item[item].Value;
        itemFrame = itemTexture.Bounds;
    }

    public static Color GetPlayerHeadBordersColor(Player plr) => plr.team > 0 ? teamColor[plr.team] : Color.White;
}
