// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds PlayerSpawnContext, why Player.Spawn is called.
namespace Terraria;

public enum PlayerSpawnContext
{
    ReviveFromDeath,
    SpawningIntoWorld,
    RecallFromItem,
}
