// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds the sandstorm event: started and stopped by its private methods, it runs out on its own.
namespace Terraria.GameContent.Events;

public static class Sandstorm
{
    public static bool Happening;
    public static double TimeLeft;
    public static float Severity;

    private static void StartSandstorm()
    {
        Happening = true;
        TimeLeft = Main.rand.Next(28800, 86400);
        Severity = 0.4f + Main.rand.NextFloat() * 0.6f;
    }

    private static void StopSandstorm()
    {
        Happening = false;
        TimeLeft = 0.0;
        Severity = 0f;
    }

    /// <summary>One tick of the running storm.</summary>
    internal static void UpdateTime()
    {
        if (!Happening)
        {
            return;
        }

        TimeLeft -= 1.0;
        if (TimeLeft <= 0.0)
        {
            StopSandstorm();
        }
    }
}
