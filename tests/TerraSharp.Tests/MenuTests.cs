/*
 * Tests of the main menu and the item windows, driven with the mouse of the test display: a click
 * on a toggle row flips its setting, also while gravity is reversed, and a fresh load's clip lets
 * every row be hit; dragging a number's bar keeps it within its range and a right-click puts the
 * default back; an action button runs its action in a world and is disabled on the title screen; a
 * window button opens its window; a slot click in the item browser gives the player a full stack
 * (one with Shift); Max Stack and Duplicate in the editor change the inventory, and Duplicate does
 * nothing when it is full; a picker click adds and then removes a type from its set.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Runtime.Loader;
using Terraria;
using Terraria.ID;
using Terraria.ModLoader;
using Terraria.UI;
using TerraSharp.Core;
using TerraSharp.UI;
using Xunit;

namespace TerraSharp.Tests;

[Collection("Game")]
public sealed class MenuTests : IDisposable
{
    private static readonly Vector2 MenuAt = new(240, 80);
    private static readonly Vector2 WindowAt = new(400, 100);
    private readonly GameFixture game;

    public MenuTests(GameFixture game) => this.game = game;

    public void Dispose()
    {
        game.Xdotool("mouseup 1");   // a test stopped mid-drag leaves the button held
        game.Run(() =>
        {
            WindowManager.HideAll();
            WindowManager.Menu.Pos = MenuAt;
            WindowManager.Show(WindowManager.Menu);
        });
    }

    [Fact]
    public void ClickOnAToggleRowFlipsItsSetting()
    {
        Menu(0);
        try
        {
            game.Run(() => Settings.GodMode = false);
            game.Press(Row(0).X, Row(0).Y);
            Assert.True(game.Run(() => Settings.GodMode));
            game.Press(Row(0).X, Row(0).Y);
            Assert.False(game.Run(() => Settings.GodMode));

            // Freshly loaded, before any clip has ended, the clip still lets every row be hit.
            Assert.True(game.Run(() =>
            {
                var fresh = new AssemblyLoadContext("fresh", isCollectible: true);
                try
                {
                    var plugin = fresh.LoadFromAssemblyPath(typeof(Widgets).Assembly.Location);
                    var clip = plugin.GetType(typeof(Widgets).FullName!)!.GetProperty(nameof(Widgets.Clip))!;
                    return ((Rectangle)clip.GetValue(null)!).Contains(Row(0));
                }
                finally
                {
                    fresh.Unload();
                }
            }));
        }
        finally
        {
            game.Run(() => Settings.GodMode = false);
        }
    }

    /// <summary>The windows read the pointer unflipped while gravity is reversed, so a click hits the row under it.</summary>
    [Fact]
    public void ClickOnARowHitsItWhileGravityIsReversed()
    {
        Menu(0);
        try
        {
            game.Run(() => Settings.GravityFlip = true);
            Assert.True(game.Until(() => Main.LocalPlayer.gravDir == -1f, 60));
            game.Press(Row(11).X, Row(11).Y);   // Gravity Flip
            Assert.False(game.Run(() => Settings.GravityFlip || Settings.NoKnockback));
        }
        finally
        {
            game.Run(() => Settings.GravityFlip = Settings.NoKnockback = false);
            game.Until(() => Main.LocalPlayer.gravDir == 1f, 60);
        }
    }

    [Fact]
    public void DraggingANumbersBarKeepsItInRangeAndRightClickPutsTheDefaultBack()
    {
        float saved = game.Run(() => Settings.SpeedMult);
        Menu(0);
        try
        {
            // Row 15 is Super Speed's value (1 to 5, default 2); its 142 px bar ends at the row's end.
            game.Run(() => Settings.SpeedMult = 4.4f);
            Point bar = Row(15, 374 - 70);
            Move(bar.X, bar.Y);
            Press("mousedown 1");
            Assert.InRange(game.Run(() => Settings.SpeedMult), 2.5f, 3.5f);
            Drag((int)MenuAt.X + 410, bar.Y);   // past the bar's right end, still on the window
            Assert.Equal(5f, game.Run(() => Settings.SpeedMult));
            Drag((int)MenuAt.X + 10, bar.Y);    // past its left end
            Assert.Equal(1f, game.Run(() => Settings.SpeedMult));
            Press("mouseup 1");
            Move(bar.X - 200, bar.Y);           // right-click on the row, by its label
            Press("mousedown 3");
            Press("mouseup 3");
            Assert.True(game.Until(() => Settings.SpeedMult == 2f, 120));
        }
        finally
        {
            game.Run(() => Settings.SpeedMult = saved);
        }
    }

    [Fact]
    public void ActionButtonRunsInAWorldAndIsDisabledOnTheTitleScreen()
    {
        var (time, day) = game.Run(() => (Main.time, Main.dayTime));
        Menu(2);
        // The World tab's second row, under the Time caption, holds Dawn, Noon, Dusk and Midnight
        // in 89 px cells 95 px apart.
        Point noon = Row(1, 95 + 44, captions: 1);
        try
        {
            game.Run(() => (Main.time, Main.dayTime) = (100.0, false));
            game.Press(noon.X, noon.Y);
            Assert.True(game.Run(() => Main.dayTime && Math.Abs(Main.time - 27000.0) < 600.0));

            // The stand-in draws no interface on the title screen, so the windows layer the
            // plug-in adds is drawn here around the press, as the game would draw it.
            game.Run(() => (Main.gameMenu, Main.time, Main.dayTime) = (true, 100.0, false));
            DrawWindows();
            game.Xdotool("mousedown 1");
            game.Frames(2);
            DrawWindows();
            game.Xdotool("mouseup 1");
            game.Frames(2);
            DrawWindows();
            Assert.Equal((100.0, false), game.Run(() => (Main.time, Main.dayTime)));
        }
        finally
        {
            game.Run(() => (Main.gameMenu, Main.time, Main.dayTime) = (false, time, day));
        }
    }

    [Fact]
    public void WindowButtonOpensItsWindow()
    {
        Menu(4);
        game.Run(() => WindowManager.Hide(WindowManager.Editor));
        Click(Row(0, 374 - 90));   // Item Editor, right of Item Browser on the Items tab's first row
        Assert.True(game.Run(() => WindowManager.Editor.Open));
    }

    [Fact]
    public void SlotClickInTheItemBrowserGivesAFullStackAndShiftClickOne()
    {
        Show(WindowManager.Items);
        // Back to the grid's first view, which other tests may have left: All mods and Sort by ID
        // (the first entries of the menus under the mod button and the Sort button right of it),
        // then the All tab.
        Click(Body(75, 42 + 14));
        Click(Body(60, 76 + 13));
        Click(Body(196 + 75, 42 + 14));
        Click(Body(196 + 60, 76 + 13));
        Click(Body(15, 76 + 16));
        Item[] saved = game.Run(() => Main.LocalPlayer.inventory.Select(item => item.Clone()).ToArray());
        try
        {
            int type = SecondItem();
            int Count() => Main.LocalPlayer.inventory.Where(item => item.type == type).Sum(item => item.stack);
            var (before, full) = game.Run(() => (Count(), ContentSamples.ItemsByType[type].maxStack));
            Assert.True(full > 1);
            game.Press(Slot(1).X, Slot(1).Y);
            Assert.True(game.Until(() => Count() == before + full, 120));
            game.Xdotool("keydown --window {0} shift");
            game.Press(Slot(1).X, Slot(1).Y);
            game.Xdotool("keyup --window {0} shift");
            Assert.True(game.Until(() => Count() == before + full + 1, 120));
            game.Frames(30);
            Assert.Equal(before + full + 1, Count());
        }
        finally
        {
            game.Run(() => saved.CopyTo(Main.LocalPlayer.inventory, 0));
        }
    }

    [Fact]
    public void MaxStackAndDuplicateChangeTheInventoryAndDuplicateNeedsAFreeSlot()
    {
        Show(WindowManager.Editor);
        Item[] saved = game.Run(() => Main.LocalPlayer.inventory.Select(item => item.Clone()).ToArray());
        // Max Stack and Duplicate share the body's bottom row (32 px tall), left and right.
        var (x, y, width) = ((int)WindowAt.X + 12, (int)WindowAt.Y + game.Run(() => WindowManager.Editor.Height) - 28, 296);
        try
        {
            var (max, free) = game.Run(() =>
            {
                Player player = Main.LocalPlayer;
                Main.mouseItem = new Item();
                player.selectedItem = 8;
                player.inventory[8].SetDefaults(ItemID.HealingPotion);
                player.inventory[8].stack = 3;
                return (player.inventory[8].maxStack, Array.FindIndex(player.inventory, item => item.type == 0));
            });
            Click(new Point(x + 40, y));
            Assert.Equal(max, game.Run(() => Main.LocalPlayer.inventory[8].stack));
            Click(new Point(x + width - 40, y));
            Assert.Equal((ItemID.HealingPotion, max), game.Run(() => (Main.LocalPlayer.inventory[free].type, Main.LocalPlayer.inventory[free].stack)));

            (int, int)[] Carried() => game.Run(() => Main.LocalPlayer.inventory.Select(item => (item.type, item.stack)).ToArray());
            game.Run(() =>
            {
                foreach (Item item in Main.LocalPlayer.inventory.Take(50).Where(item => item.type == 0))
                    item.SetDefaults(ItemID.DirtBlock);
            });
            var full = Carried();
            Click(new Point(x + width - 40, y));
            Assert.Equal(full, Carried());
        }
        finally
        {
            game.Run(() => saved.CopyTo(Main.LocalPlayer.inventory, 0));
        }
    }

    [Fact]
    public void PickerClickAddsAndThenRemovesAType()
    {
        Show(WindowManager.SellList);
        int type = SecondItem();
        try
        {
            game.Run(() => Settings.SellList.Remove(type));
            game.Press(Slot(1).X, Slot(1).Y);
            Assert.Contains(type, game.Run(() => Settings.SellList.ToArray()));
            game.Press(Slot(1).X, Slot(1).Y);
            Assert.DoesNotContain(type, game.Run(() => Settings.SellList.ToArray()));
        }
        finally
        {
            game.Run(() => Settings.SellList.Remove(type));
        }
    }

    /// <summary>Only the menu, at MenuAt, on the given tab with its list scrolled to the top.</summary>
    private void Menu(int tab)
    {
        Show(WindowManager.Menu, MenuAt);
        // Switching tabs resets the list's scroll; the six tabs are 61 px wide, 67 px apart.
        foreach (int i in new[] { (tab + 1) % 6, tab })
            Click(new Point((int)MenuAt.X + 12 + i * 67 + 30, (int)MenuAt.Y + 65));
    }

    /// <summary>
    /// A point on a row of the menu's list: under the title (50 px) and the tabs (38 px), 30 px a
    /// row and 36 px a caption above it.
    /// </summary>
    private static Point Row(int row, int x = 60, int captions = 0) =>
        new((int)MenuAt.X + 12 + x, (int)MenuAt.Y + 88 + captions * 36 + row * 30 + 14);

    /// <summary>A point in the body of a window at WindowAt, which starts under its 50 px title.</summary>
    private static Point Body(int x, int y) => new((int)WindowAt.X + 12 + x, (int)WindowAt.Y + 50 + y);

    /// <summary>
    /// The centre of a slot of an item grid at WindowAt: the grid sits under the search field,
    /// toolbar and category tabs (114 px) with a 10 px margin, 48 px a slot.
    /// </summary>
    private static Point Slot(int index) => Body(10 + index * 48 + 22, 114 + 10 + 22);

    /// <summary>The second item in the grid's default order (all categories, by id).</summary>
    private int SecondItem() => game.Run(() =>
        Enumerable.Range(1, ItemLoader.ItemCount - 1).Where(id => !string.IsNullOrEmpty(Lang.GetItemNameValue(id))).ElementAt(1));

    private void Show(Window window, Vector2? at = null)
    {
        game.Run(() =>
        {
            WindowManager.HideAll();
            window.Pos = at ?? WindowAt;
            WindowManager.Show(window);
        });
        game.Frames(3);
    }

    /// <summary>Moves the pointer and waits until the windows have seen it there.</summary>
    private void Move(int x, int y)
    {
        game.Xdotool($"mousemove --window {{0}} {x} {y}");
        Assert.True(game.Until(() => Widgets.Mouse == new Point(x, y), 120));
    }

    /// <summary>
    /// Moves the pointer while a button is held. The game then reads the pointer from motion
    /// events, which a warp does not make, so the move is relative.
    /// </summary>
    private void Drag(int x, int y)
    {
        Point from = game.Run(() => Widgets.Mouse);
        game.Xdotool($"mousemove_relative -- {x - from.X} {y - from.Y}");
        Assert.True(game.Until(() => Widgets.Mouse == new Point(x, y), 120));
    }

    /// <summary>
    /// Presses or releases a button; for the left one, waits until the windows have drawn a frame
    /// that saw it (the frame of the click), else for the game to see it and a few frames more.
    /// </summary>
    private void Press(string action)
    {
        game.Xdotool(action);
        bool down = action.StartsWith("mousedown");
        Assert.True(action.EndsWith(" 1") ? game.Until(() => Widgets.Down == down, 120) : game.Until(() => Main.mouseRight == down, 120));
        game.Frames(2);
    }

    private void Click(Point at) => game.Press(at.X, at.Y);

    /// <summary>Draws the plug-in's windows layer once, as the game draws its interface layers.</summary>
    private void DrawWindows() => game.Run(() =>
    {
        List<GameInterfaceLayer> layers = [];
        SystemLoader.ModifyInterfaceLayers(layers);
        Main.spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None,
            RasterizerState.CullCounterClockwise, null, Main.UIScaleMatrix);
        layers.Single(layer => layer.Name == "TerraSharp: Windows").Draw();
        Main.spriteBatch.End();
    });
}
