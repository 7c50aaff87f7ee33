/*
 * Draws the main menu: a row of tabs over one scrolling list of rows. Each tab is a short method
 * that lays its rows out top to bottom through a few row helpers, which draw the existing widgets
 * and advance a shared cursor: a toggle bound by ref to a Settings field, a value bar indented
 * under its toggle, a hue bar for a damage-number colour, and a row of buttons that run feature
 * actions or open other windows. Buttons whose action needs a world are disabled on the title
 * screen. The Keys tab lists the hotkey bindings and starts capturing one when its row is clicked.
 */
using System;
using Microsoft.Xna.Framework;
using Terraria;
using TerraSharp.Core;
using TerraSharp.Features;

namespace TerraSharp.UI;

/// <summary>The TerraSharp menu: every setting and every action, grouped into tabs.</summary>
public sealed class MainWindow : Window
{
    private const int RowHeight = 30;
    private const int TabHeight = 30;
    private const int Gap = 6;
    /// <summary>
    /// Value bars sit under their toggle, so their labels start this far in.
    /// </summary>
    private const int Indent = 18;
    private const int SideButtonWidth = 92;
    private const int ActionWidth = 84;

    private enum Tab { Player, Combat, World, Vision, Items, Keys }

    private static readonly Tab[] Tabs = Enum.GetValues<Tab>();

    private readonly Scroll _scroll = new Scroll();
    private Tab _tab;
    /// <summary>
    /// The row cursor: each helper takes the row at _y across the list and moves _y past it.
    /// </summary>
    private int _x, _y, _width;

    public MainWindow() : base("menu", "TerraSharp", new Vector2(200, 80), 420, 620) { }

    private static bool InWorld => !Main.gameMenu;

    public override void DrawBody(Rectangle body)
    {
        // Six tabs share the width less five gaps; a 396 px body gives 61 px tabs.
        int tabWidth = (body.Width - Gap * (Tabs.Length - 1)) / Tabs.Length;
        for (int i = 0; i < Tabs.Length; i++)
        {
            var cell = new Rectangle(body.X + i * (tabWidth + Gap), body.Y, tabWidth, TabHeight);
            if (Widgets.Button(cell, Tabs[i].ToString(), _tab == Tabs[i], 0.75f) && _tab != Tabs[i])
            {
                _tab = Tabs[i];
                _scroll.Reset();
            }
        }

        // The list leaves 22 px at the right for the scroll bar.
        var area = new Rectangle(body.X, body.Y + TabHeight + 8, body.Width - 22, body.Height - TabHeight - 8);
        int top = _scroll.Begin(area);
        (_x, _y, _width) = (area.X, top, area.Width);
        switch (_tab)
        {
            case Tab.Player: DrawPlayer(); break;
            case Tab.Combat: DrawCombat(); break;
            case Tab.World: DrawWorld(); break;
            case Tab.Vision: DrawVision(); break;
            case Tab.Items: DrawItems(); break;
            default: DrawKeys(); break;
        }
        _scroll.End(area, _y - top);
    }

    private void DrawPlayer()
    {
        Toggle("God Mode", ref Settings.GodMode);
        Toggle("Infinite Health", ref Settings.InfHealth);
        Toggle("Infinite Mana", ref Settings.InfMana);
        Toggle("Infinite Breath", ref Settings.InfBreath);
        Toggle("Infinite Flight", ref Settings.InfFlight);
        Toggle("Infinite Items", ref Settings.InfItems);
        Toggle("Instant Respawn", ref Settings.InstantRespawn);
        Toggle("No Fall Damage", ref Settings.NoFallDamage);
        Toggle("No Knockback", ref Settings.NoKnockback);
        Toggle("Lava Immunity", ref Settings.LavaImmune);
        Toggle("Water Walking", ref Settings.WaterWalk);
        Toggle("Gravity Flip", ref Settings.GravityFlip);
        Toggle("No Mana Cost", ref Settings.NoManaCost);
        Toggle("Ghost Mode", ref Settings.GhostMode);
        Toggle("Super Speed", ref Settings.SuperSpeed);
        Number("speed", "Speed {0:0.0}x", ref Settings.SpeedMult, 1f, 5f, 2f, 0.1);
        Toggle("High Jump", ref Settings.HighJump);
        Toggle("Fly", ref Settings.Fly);
        Number("flySpeed", "Fly speed {0:0}", ref Settings.FlySpeed, 2f, 40f, 10f, 1);
        Toggle("Extended Reach", ref Settings.ExtendedReach);
        Number("reachX", "Reach across {0} tiles", ref Settings.ReachX, 5, 100, 20);
        Number("reachY", "Reach up and down {0} tiles", ref Settings.ReachY, 4, 100, 15);
        Toggle("Defense Boost", ref Settings.DefenseBoost);
        Number("defense", "Defense {0:0.0}x", ref Settings.DefenseMult, 1f, 5f, 1.5f, 0.1);
        Toggle("Auto Heal", ref Settings.AutoHeal);
        Number("healAt", "Below {0:0}% life", ref Settings.AutoHealAt, 0f, 100f, 40f, 1);
        Toggle("Auto Mana", ref Settings.AutoMana);
        Number("manaAt", "Below {0:0}% mana", ref Settings.AutoManaAt, 0f, 100f, 40f, 1);

        Caption("Actions");
        Actions(null, InWorld, ("Max Life", PlayerFeatures.MaxHp), ("Max Mana", PlayerFeatures.MaxMana), ("Full Heal", PlayerFeatures.FullHeal));
        Actions(null, InWorld, ("Teleport to Spawn", PlayerFeatures.TeleportSpawn));
        Windows(("Buffs", WindowManager.Buffs), ("Players", WindowManager.Players));
    }

    private void DrawCombat()
    {
        Toggle("Damage Boost", ref Settings.DamageBoost);
        Number("damage", "Damage {0:0.0}x", ref Settings.DamageMult, 1f, 10f, 2f, 0.1);
        Toggle("Rapid Attack", ref Settings.RapidAttack);
        Toggle("Instant Break", ref Settings.InstantBreak);
        Toggle("Auto Swing", ref Settings.AutoSwing);
        Toggle("Shot Preview", ref Settings.ShotPreview, Feature.ShotPreview);
        Toggle("Auto Dodge", ref Settings.AutoDodge, Feature.AutoDodge);
        Toggle("Magic Bullets", ref Settings.MagicBullets, Feature.MagicBullets);

        // The fallbacks are the hues of the default colours in Settings.
        Caption("Damage Numbers");
        Hue("hueMelee", "Melee", ref Settings.DamageMelee, ref Settings.ColDamageMelee, new Color(255, 140, 40));
        Hue("hueRanged", "Ranged", ref Settings.DamageRanged, ref Settings.ColDamageRanged, new Color(90, 220, 90));
        Hue("hueMagic", "Magic", ref Settings.DamageMagic, ref Settings.ColDamageMagic, new Color(190, 100, 255));
        Hue("hueSummon", "Summon", ref Settings.DamageSummon, ref Settings.ColDamageSummon, new Color(80, 200, 255));

        Caption("Overlays");
        // The setup popup opens beside the menu at the height of this row.
        if (Toggle("Stats Overlay", ref Settings.ShowStats, "Setup", WindowManager.StatsSetup.Open, out Rectangle row))
            WindowManager.StatsSetup.ShowBeside(new Rectangle((int)Pos.X, row.Y, Width, row.Height));
        Toggle("Party Frames", ref Settings.PartyFrames);
        Toggle("Show Own Frame", ref Settings.PartySelf, indent: true);
    }

    private void DrawWorld()
    {
        Caption("Time");
        Toggle("Freeze Time", ref Settings.FreezeTime);
        // Day runs 54000 ticks from 4:30 and night 32400 from 19:30, so noon is 27000 into the day
        // and midnight 16200 into the night.
        Actions(null, InWorld, ("Dawn", () => WorldFeatures.SetTime(0, true)), ("Noon", () => WorldFeatures.SetTime(27000, true)),
            ("Dusk", () => WorldFeatures.SetTime(0, false)), ("Midnight", () => WorldFeatures.SetTime(16200, false)));

        Caption("Moon Phase");
        // Two phases a row, the current one highlighted.
        for (int phase = 0; phase < WorldFeatures.MoonPhases.Count; phase += 2)
        {
            Rectangle[] cells = Cells(2);
            for (int i = 0; i < cells.Length; i++)
            {
                if (Widgets.Button(cells[i], WorldFeatures.MoonPhases[phase + i], InWorld && Main.moonPhase == phase + i, 0.78f, InWorld))
                    Main.moonPhase = phase + i;
            }
        }

        Caption("Events");
        Actions("Rain", InWorld, ("Start", WorldFeatures.StartRain), ("Stop", WorldFeatures.StopRain));
        Actions(InWorld && WorldFeatures.SandstormActive ? "Sandstorm (on)" : "Sandstorm", InWorld,
            ("Start", () => WorldFeatures.SetSandstorm(true)), ("Stop", () => WorldFeatures.SetSandstorm(false)));
        Actions("Slime Rain", InWorld, ("Start", () => WorldFeatures.SetSlimeRain(true)), ("Stop", () => WorldFeatures.SetSlimeRain(false)));
        Actions(null, InWorld, ("Drop Meteor", WorldFeatures.DropMeteor));

        string? invasion = InWorld ? WorldFeatures.InvasionName : null;
        Actions(invasion == null ? "No invasion" : "Invasion: " + invasion, InWorld && invasion != null, ("Stop", WorldFeatures.StopInvasion));
        for (int first = 0; first < WorldFeatures.Invasions.Count; first += 2)
        {
            Rectangle[] cells = Cells(Math.Min(2, WorldFeatures.Invasions.Count - first));
            for (int i = 0; i < cells.Length; i++)
            {
                var (name, id) = WorldFeatures.Invasions[first + i];
                if (Widgets.Button(cells[i], name, invasion == name, 0.78f, InWorld))
                    WorldFeatures.StartInvasion(id);
            }
        }

        Caption("Spawning and Map");
        Toggle("Spawn Rate Boost", ref Settings.SpawnRateBoost);
        // Zero is allowed and stops spawns altogether.
        Number("spawnRate", "Spawn rate {0:0.0}x", ref Settings.SpawnRateMult, 0f, 10f, 2f, 0.1);
        Windows(("NPC Spawner", WindowManager.Npcs));
        Toggle("Item Vacuum", ref Settings.ItemVacuum);
        Toggle("Map Teleport", ref Settings.MapTeleport);
        // A click during a reveal starts it over.
        Actions(null, InWorld, (MapFeatures.Revealing ? $"Revealing map {MapFeatures.RevealProgress:0%}" : "Reveal Map", MapFeatures.StartReveal));

        Caption("Waypoints");
        Actions(null, InWorld, ("Add Here", Waypoints.AddHere));
        if (!InWorld)
            return;
        foreach (Waypoint waypoint in Waypoints.Current)
            Actions(waypoint.Name, true, ("Go", () => PlayerFeatures.TeleportTo(waypoint.Position)));
    }

    private void DrawVision()
    {
        Toggle("Full Bright", ref Settings.FullBright);
        Toggle("Extended Zoom", ref Settings.ExtendedZoom);
        Toggle("Spelunker", ref Settings.Spelunker);
        Toggle("Hunter", ref Settings.Hunter);
        Toggle("Night Owl", ref Settings.NightOwl);
        Toggle("Danger Sense", ref Settings.DangerSense);
        Toggle("Biome Sight", ref Settings.BiomeSight);
        Toggle("Sonar", ref Settings.Sonar);
        Toggle("Shine", ref Settings.Shine);
    }

    private void DrawItems()
    {
        Windows(("Item Browser", WindowManager.Items), ("Item Editor", WindowManager.Editor));
        if (Toggle("Auto Sell", ref Settings.AutoSell, "Sell List", WindowManager.SellList.Open, out _, Settings.SellList.Count))
            WindowManager.Toggle(WindowManager.SellList);
        Toggle("Auto Deposit", ref Settings.AutoDeposit);
        if (Toggle("Chest Finder", ref Settings.ChestFinder, "Chest Items", WindowManager.ChestList.Open, out _, Settings.ChestList.Count))
            WindowManager.Toggle(WindowManager.ChestList);
        Toggle("Auto Fish", ref Settings.AutoFish);
        Toggle("Auto Recast", ref Settings.AutoRecast);
        Toggle("Fish Enemies", ref Settings.FishEnemies);
    }

    private void DrawKeys()
    {
        Render.TextMid(Widgets.SpriteBatch, "Click a binding, then press a key. Escape clears it.", Next(), Widgets.Dim, 0.72f);
        foreach (string name in Hotkeys.Names)
        {
            Rectangle row = Next();
            bool capturing = Hotkeys.Capturing == name;
            // An empty label keeps the button's panel and hover, and the two texts go on top.
            if (Widgets.Button(row, "", capturing))
                Hotkeys.Capturing = name;
            var text = new Rectangle(row.X + 10, row.Y, row.Width - 20, row.Height);
            Render.TextMid(Widgets.SpriteBatch, name, text, Color.White, 0.8f);
            Render.TextRight(Widgets.SpriteBatch, capturing ? "press a key" : Hotkeys.KeyName(name), text, capturing ? Widgets.Yellow : Widgets.Dim, 0.8f);
        }
    }

    /// <summary>
    /// The next row across the list, two pixels short of the step so rows never touch.
    /// </summary>
    private Rectangle Next()
    {
        var row = new Rectangle(_x, _y, _width, RowHeight - 2);
        _y += RowHeight;
        return row;
    }

    /// <summary>
    /// The next row split into equal cells with a gap between; three cells in 374 px are 120 px
    /// wide at 0, 127 and 254.
    /// </summary>
    private Rectangle[] Cells(int count, int left = 0)
    {
        Rectangle row = Next();
        int width = (row.Width - left - Gap * (count - 1)) / count;
        var cells = new Rectangle[count];
        for (int i = 0; i < count; i++)
            cells[i] = new Rectangle(row.X + left + i * (width + Gap), row.Y, width, row.Height);
        return cells;
    }

    /// <summary>A header over a group of rows: dim text above the game's separator.</summary>
    private void Caption(string text)
    {
        _y += 6;
        Widgets.Text(text, new Vector2(_x + 2, _y), Widgets.Header, 0.8f);
        Widgets.Separator(_x, _y + 22, _width);
        _y += 30;
    }

    /// <summary>
    /// A setting's toggle row. A measured feature shows its cost as a dot left of the On/Off label.
    /// </summary>
    private void Toggle(string label, ref bool value, Feature cost = Feature.None, bool indent = false)
    {
        Rectangle row = Next();
        if (indent)
        {
            row.X += Indent;
            row.Width -= Indent;
        }
        value = Widgets.ToggleRow(row, label, value);
        if (cost == Feature.None)
            return;
        // The On/Off label box starts 72 px in from the right edge, so the 10 px dot ends 4 px
        // before it.
        var dot = new Rectangle(row.Right - 86, row.Y + (row.Height - 10) / 2, 10, 10);
        Impact impact = Profiler.ImpactOf(cost);
        Widgets.ImpactDot(dot, impact);
        if (Widgets.Hot(dot))
            Widgets.Tooltip = $"Cost per tick: {impact}";
    }

    /// <summary>
    /// A toggle with a button at the right end of its row, and a count badge on the button's
    /// corner when one is given. Returns whether the button was clicked, and hands back the row.
    /// </summary>
    private bool Toggle(string label, ref bool value, string button, bool open, out Rectangle row, int? badge = null)
    {
        row = Next();
        var toggle = new Rectangle(row.X, row.Y, row.Width - SideButtonWidth - Gap, row.Height);
        value = Widgets.ToggleRow(toggle, label, value);
        var bounds = new Rectangle(row.Right - SideButtonWidth, row.Y, SideButtonWidth, row.Height);
        bool clicked = Widgets.Button(bounds, button, open, 0.75f);
        if (badge is int count)
            Widgets.Badge(bounds.Right - 10, bounds.Y + 2, count.ToString());
        return clicked;
    }

    /// <summary>
    /// A value bar under its toggle, labelled with the value through the format. A dragged value
    /// is rounded to the step, so 2.4567 at a step of 0.1 is stored as 2.5; right-click puts the
    /// fallback back.
    /// </summary>
    private void Number(string id, string format, ref float value, float minimum, float maximum, float fallback, double step)
    {
        Rectangle row = Next();
        Label(id, row, string.Format(format, value), Color.White);
        float moved = Widgets.ValueBar(id, row, value, minimum, maximum, fallback);
        // Only a change is rounded, so a loaded value between steps stays as it is until moved.
        if (moved != value)
            value = (float)(Math.Round(moved / step) * step);
    }

    /// <summary>A whole-number value bar, rounded to the nearest whole number.</summary>
    private void Number(string id, string format, ref int value, int minimum, int maximum, int fallback)
    {
        Rectangle row = Next();
        Label(id, row, string.Format(format, value), Color.White);
        value = (int)Math.Round(Widgets.ValueBar(id, row, value, minimum, maximum, fallback));
    }

    /// <summary>
    /// A damage-number toggle, then a hue bar that shows the colour gradient and the chosen
    /// colour in its label. The colour is written only when the bar moves, so a colour the bar
    /// cannot show (a grey) survives until then. Right-click puts the default colour itself back,
    /// not just its hue, since the defaults are not fully saturated.
    /// </summary>
    private void Hue(string id, string label, ref bool enabled, ref Color color, Color fallback)
    {
        Toggle(label, ref enabled);
        Rectangle row = Next();
        Label(id, row, "Colour", new Color(color.R, color.G, color.B));
        float hue = HueOf(color);
        float moved = Widgets.ValueBar(id, row, hue, 0f, 1f, HueOf(fallback), FromHue);
        if (Widgets.Hot(row) && Widgets.RightClick)
            color = fallback;
        else if (moved != hue)
            color = FromHue(moved);
    }

    /// <summary>
    /// The indented label of a value row, yellow while the row is hovered or its bar dragged.
    /// </summary>
    private static void Label(string id, Rectangle row, string text, Color color)
    {
        bool hot = Widgets.Hot(row) || Widgets.ActiveSlider == id;
        Render.TextMid(Widgets.SpriteBatch, text, new Rectangle(row.X + Indent, row.Y, row.Width - Indent, row.Height), hot ? Widgets.Yellow : color, 0.8f);
    }

    /// <summary>
    /// Buttons sharing one row. Without a label they share the whole row; with one, each is 84 px
    /// wide at the right and the label takes what is left.
    /// </summary>
    private void Actions(string? label, bool enabled, params (string Label, Action Run)[] actions)
    {
        int left = label == null ? 0 : _width - actions.Length * (ActionWidth + Gap) + Gap;
        Rectangle[] cells = Cells(actions.Length, left);
        if (label != null)
            Render.TextMid(Widgets.SpriteBatch, Render.Ellipsize(label, 0.8f, left - 8), new Rectangle(_x + 2, cells[0].Y, left, cells[0].Height), Color.White, 0.8f);
        for (int i = 0; i < actions.Length; i++)
        {
            if (Widgets.Button(cells[i], actions[i].Label, false, 0.78f, enabled))
                actions[i].Run();
        }
    }

    /// <summary>Buttons that open or close other windows, lit while their window is open.</summary>
    private void Windows(params (string Label, Window Window)[] windows)
    {
        Rectangle[] cells = Cells(windows.Length);
        for (int i = 0; i < windows.Length; i++)
        {
            if (Widgets.Button(cells[i], windows[i].Label, windows[i].Window.Open, 0.78f))
                WindowManager.Toggle(windows[i].Window);
        }
    }

    /// <summary>
    /// A colour at full saturation and brightness: 0 is red, 1/3 green, 2/3 blue, and 1 red again.
    /// </summary>
    private static Color FromHue(float hue)
    {
        float sector = MathHelper.Clamp(hue, 0f, 1f) * 6f;
        // The rising or falling channel of the sector; at 0.25 (sector 1.5) it is 0.5, giving
        // (128, 255, 0), a yellow green.
        float x = 1f - Math.Abs(sector % 2f - 1f);
        var (r, g, b) = (int)sector switch
        {
            0 => (1f, x, 0f),
            1 => (x, 1f, 0f),
            2 => (0f, 1f, x),
            3 => (0f, x, 1f),
            4 => (x, 0f, 1f),
            _ => (1f, 0f, x),
        };
        return new Color(r, g, b);
    }

    /// <summary>
    /// The hue of a colour in 0..1, the inverse of FromHue; a grey has none and gives 0.
    /// </summary>
    private static float HueOf(Color color)
    {
        float r = color.R / 255f, g = color.G / 255f, b = color.B / 255f;
        float max = Math.Max(r, Math.Max(g, b));
        float delta = max - Math.Min(r, Math.Min(g, b));
        if (delta <= 0f)
            return 0f;
        // Sixths from red: (255, 140, 40) has its maximum in red and gives (140 - 40) / 215 =
        // 0.47 sixths, a hue of 0.078.
        float sixths = max == r ? (g - b) / delta : max == g ? (b - r) / delta + 2f : (r - g) / delta + 4f;
        return (sixths / 6f + 1f) % 1f;
    }
}
