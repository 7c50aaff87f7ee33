// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds PlayerInput: the screen size, this tick's wheel movement and whether text is being typed.
namespace Terraria.GameInput;

public static class PlayerInput
{
    public static int RealScreenWidth = 1280;
    public static int RealScreenHeight = 800;
    /// <summary>Wheel movement this tick; whoever handles it may set it to 0.</summary>
    public static int ScrollWheelDelta;
    /// <summary>Set each tick by whoever takes typed text; game keys are ignored while it is set.</summary>
    public static bool WritingText;
}
