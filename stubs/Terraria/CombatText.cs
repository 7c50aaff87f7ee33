// Part of the host stand-in (stubs/Terraria): the floating numbers and words shown over entities.
using Microsoft.Xna.Framework;

namespace Terraria;

public class CombatText
{
    public static readonly Color DamagedFriendly = new(255, 80, 90);
    public static readonly Color DamagedHostile = new(255, 160, 80);
    public static readonly Color DamagedHostileCrit = new(255, 100, 30);
    public static readonly Color HealLife = new(100, 255, 100);
    public static readonly Color HealMana = new(100, 100, 255);

    public bool active;
    public Vector2 position;
    public Vector2 velocity;
    public Color color;
    public string text = "";
    public int lifeTime;
    public float scale = 1f;
    public bool crit;
    public bool dot;

    /// <summary>Shows text rising from the top of the rectangle; the slot in Main.combatText, or maxCombatText when all are taken.</summary>
    public static int NewText(Rectangle location, Color color, string text, bool dramatic = false, bool dot = false)
    {
        for (int i = 0; i < Main.maxCombatText; i++)
        {
            var entry = Main.combatText[i];
            if (entry.active)
            {
                continue;
            }

            entry.active = true;
            entry.text = text;
            entry.color = color;
            entry.crit = dramatic;
            entry.dot = dot;
            entry.scale = dramatic ? 1.2f : 1f;
            entry.lifeTime = dramatic ? 120 : 60;
            // Positions the text by a fixed 4 pixels per character, whereas the game measures the
            // string with its combat text font to center it over the rectangle.
            entry.position = new Vector2(location.Center.X - text.Length * 4f, location.Y - 10f);
            entry.velocity = new Vector2((Main.rand?.NextFloat() ?? 0.5f) - 0.5f, dot ? -2f : -7f);
            return i;
        }

        return Main.maxCombatText;
    }

    public static void UpdateCombatText()
    {
        for (int i = 0; i < Main.maxCombatText; i++)
        {
            var entry = Main.combatText[i];
            if (!entry.active)
            {
                continue;
            }

            entry.position += entry.velocity;
            entry.velocity.Y *= 0.92f;
            if (--entry.lifeTime <= 0)
            {
                entry.active = false;
            }
        }
    }
}
