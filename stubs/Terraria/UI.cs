// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds the interface layers Main draws each frame, and ItemSlot's hover.

namespace Terraria.UI;

/// <summary>Draws one layer of the interface; returns false to stop the layers after it.</summary>
public delegate bool GameInterfaceDrawMethod();

public enum InterfaceScaleType
{
    Game,
    UI,
    None,
}

/// <summary>One named layer of the interface, drawn with the matrix of its scale type.</summary>
public class GameInterfaceLayer
{
    public readonly string Name;
    public InterfaceScaleType ScaleType;
    public bool Active = true;

    public GameInterfaceLayer(string name, InterfaceScaleType scaleType)
    {
        Name = name;
        ScaleType = scaleType;
    }

    /// <summary>Called with Main.spriteBatch begun; false stops the layers after this one.</summary>
    public bool Draw() => DrawSelf();

    protected virtual bool DrawSelf() => true;
}

public class LegacyGameInterfaceLayer : GameInterfaceLayer
{
    private readonly GameInterfaceDrawMethod _drawMethod;

    public LegacyGameInterfaceLayer(string name, GameInterfaceDrawMethod drawMethod, InterfaceScaleType scaleType = InterfaceScaleType.UI)
        : base(name, scaleType)
    {
        _drawMethod = drawMethod;
    }

    protected override bool DrawSelf() => _drawMethod();
}

public static class ItemSlot
{
    public static class Context
    {
        public const int InventoryItem = 0;
    }

    /// <summary>Hovering a slot shows the item's name (and stack) at the cursor.</summary>
    public static void MouseHover(ref Item inv, int context = 0)
    {
        if (inv == null || inv.IsAir)
        {
            return;
        }

        string name = Lang.GetItemNameValue(inv.type);
        Main.instance.MouseText(inv.stack > 1 ? $"{name} ({inv.stack})" : name);
    }
}
