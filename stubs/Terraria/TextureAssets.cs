// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds the named texture and font assets; all are placeholders made at start (items and NPCs on demand).
using Microsoft.Xna.Framework.Graphics;
using ReLogic.Content;
using ReLogic.Graphics;

namespace Terraria.GameContent;

public static class TextureAssets
{
    public static Asset<Texture2D> ColorBar;
    public static Asset<Texture2D> Heart;
    public static Asset<Texture2D> InventoryBack;
    public static Asset<Texture2D> InventoryBack3;
    public static Asset<Texture2D> InventoryBack8;
    public static Asset<Texture2D> InventoryBack12;
    public static Asset<Texture2D> InventoryBack14;
    public static Asset<Texture2D> InventoryBack15;
    public static Asset<Texture2D> InventoryTickOff;
    public static Asset<Texture2D> InventoryTickOn;
    public static Asset<Texture2D>[] Buff = [];
    public static Asset<Texture2D>[] Npc = [];
    public static Asset<Texture2D>[] Item = [];
    public static Asset<Texture2D>[] Extra = [];
}

public static class FontAssets
{
    public static Asset<DynamicSpriteFont> MouseText = new("Fonts/Mouse_Text", new DynamicSpriteFont());
}
