/*
 * Probe.
 */
using Microsoft.Xna.Framework;
using Terraria;
using TerraSharp.Core;
using TerraSharp.UI;
using Xunit;

namespace TerraSharp.Tests;

[Collection("Game")]
public class MenuTests
{
    private readonly GameFixture game;

    public MenuTests(GameFixture game) => this.game = game;

    [Fact]
    public void Probe()
    {
        game.Run(() => { WindowManager.HideAll(); WindowManager.Show(WindowManager.Menu); WindowManager.Menu.Pos = new Vector2(240, 80); });
        game.Frames(5);
        game.Xdotool("mousemove --window {0} 300 182");
        game.Frames(5);
        var s = game.Run(() => $"active={Main.instance.IsActive} mouse={Main.mouseX},{Main.mouseY} over={WindowManager.MouseOver} god={Settings.GodMode}");
        game.Xdotool("mousedown 1");
        game.Frames(5);
        game.Xdotool("mouseup 1");
        game.Frames(5);
        s += game.Run(() => $" after god={Settings.GodMode}");
        Assert.Fail(s);
    }
}
