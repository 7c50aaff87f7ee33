// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds the sound path: SoundEngine hands each sound to the legacy player, which hands it to
// the sound player; nothing is heard, the players only count what they were asked to play.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

namespace Terraria.Audio;

public static class SoundEngine
{
    public static readonly LegacySoundPlayer LegacySoundPlayer = new();
    public static readonly SoundPlayer SoundPlayer = new();

    /// <summary>A legacy sound by type and style at (x, y) in world pixels (-1 for no position).</summary>
    public static SoundEffectInstance PlaySound(int type, int x = -1, int y = -1, int Style = 1, float volumeScale = 1f, float pitchOffset = 0f) =>
        LegacySoundPlayer.PlaySound(type, x, y, Style, volumeScale, pitchOffset);
}

public class LegacySoundPlayer
{
    public SoundEffectInstance PlaySound(int type, int x = -1, int y = -1, int Style = 1, float volumeScale = 1f, float pitchOffset = 0f)
    {
        Vector2? position = x == -1 || y == -1 ? null : new Vector2(x, y);
        SoundEngine.SoundPlayer.Play(type, Style, position, volumeScale);
        return null;
    }
}

public class SoundPlayer
{
    /// <summary>How many sounds were asked for.</summary>
    public int PlayCount;

    public void Play(int type, int style, Vector2? position, float volume)
    {
        PlayCount++;
    }
}
