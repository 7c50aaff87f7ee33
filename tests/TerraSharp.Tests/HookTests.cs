using Microsoft.Xna.Framework.Input;
using Terraria;
using TerraSharp.UI;
using Xunit;
using Xunit.Abstractions;

namespace TerraSharp.Tests;

[Collection("Game")]
public class HookTests(GameFixture game, ITestOutputHelper output)
{
    [Fact]
    public void Probe()
    {
        output.WriteLine("active " + game.Run(() => game.Game.IsActive) + " menu " + game.Run(() => WindowManager.Menu.Open));
        game.Xdotool("keydown --window {0} F10");
        game.Frames(3);
        output.WriteLine("keys " + game.Run(() => string.Join(",", Main.keyState.GetPressedKeys())) + " menu " + game.Run(() => WindowManager.Menu.Open));
        game.Xdotool("keyup --window {0} F10");
        game.Frames(3);
        game.Xdotool("windowfocus --sync {0}");
        game.Xdotool("keydown F10");
        game.Frames(3);
        output.WriteLine("keys2 " + game.Run(() => string.Join(",", Main.keyState.GetPressedKeys())) + " menu " + game.Run(() => WindowManager.Menu.Open) + " active " + game.Game.IsActive);
        game.Xdotool("keyup F10");
        game.Xdotool("mousemove --window {0} 1000 300 mousedown 1");
        game.Frames(3);
        output.WriteLine("mouse " + game.Run(() => Main.mouseX + "," + Main.mouseY + " " + Main.mouseLeft + " use " + Main.LocalPlayer.controlUseItem));
        game.Xdotool("mouseup 1");
        game.Frames(3);
    }
}
