// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds SystemLoader's interface-layer hook point (no loaded mod hooks it, so its body is empty).
using Terraria.UI;

namespace Terraria.ModLoader;

public static class SystemLoader
{
    /// <summary>Called with the vanilla layers before the interface is drawn; mods add or remove layers here.</summary>
    public static void ModifyInterfaceLayers(List<GameInterfaceLayer> layers)
    {
    }
}
