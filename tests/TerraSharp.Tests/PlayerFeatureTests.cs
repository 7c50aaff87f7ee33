using Terraria;
using Xunit;
namespace TerraSharp.Tests;
[Collection("Game")]
public class PlayerFeatureTests(GameFixture game)
{
    [Fact]
    public void Probe()
    {
        game.Frames(30);
        game.Xdotool("windowactivate --sync {0}");
        game.Xdotool("keydown --window {0} d");
        game.Frames(10);
        var r = game.Run(() => (Main.instance.IsActive, Main.LocalPlayer.controlRight, Main.keyState.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.D)));
        game.Xdotool("keyup --window {0} d");
        game.Xdotool("mousemove --window {0} 300 300 mousedown 1");
        game.Frames(5);
        var m = game.Run(() => (Main.mouseX, Main.mouseY, Main.mouseLeft, Main.LocalPlayer.controlUseItem));
        game.Xdotool("mouseup 1");
        Assert.Fail(r + " " + m);
    }
}
