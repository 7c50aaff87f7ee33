// Part of the host stand-in (stubs/Terraria): NPCs: a few AI styles (slimes hop, fighters walk,
// eyes fly, the boss hovers and dashes, critters wander), hits, death and loot, and spawning.
using Microsoft.Xna.Framework;
using Terraria.Audio;
using Terraria.DataStructures;
using Terraria.ID;
using Terraria.ModLoader;

namespace Terraria;

public partial class NPC : Entity
{
    /// <summary>One hit on an NPC. Damage is before defense; a crit doubles what defense leaves.</summary>
    public struct HitInfo
    {
        public int Damage;
        public bool Crit;
        public float Knockback;
        public int HitDirection;
        public DamageClass DamageType;
    }

    /// <summary>Spawn rate (one chance in spawnRate per tick) and most enemies near a player, as last computed.</summary>
    public static int spawnRate = 600;
    public static int maxSpawns = 5;
    public static int defaultSpawnRate = 600;
    public static int defaultMaxSpawns = 5;

    /// <summary>Pixels around a player within which enemies count against maxSpawns.</summary>
    private const int SpawnCountRange = 1600;

    public int type;
    public int life;
    public int lifeMax;
    public int damage;
    public int defense;
    public float knockBackResist = 1f;
    public int aiStyle;
    public float[] ai = new float[4];
    public float[] localAI = new float[4];
    public int target = Main.maxPlayers;
    public bool friendly;
    public bool townNPC;
    public bool boss;
    public bool noGravity;
    public bool noTileCollide;
    public bool dontTakeDamage;
    public bool onFire2;
    public bool justHit;
    public bool collideX;
    public bool collideY;
    public int[] immune = new int[Main.maxPlayers + 1];
    public int lastInteraction = Main.maxPlayers;
    public int realLife = -1;
    public float gravity = 0.3f;
    public float maxFallSpeed = 10f;
    public float value;
    public int timeLeft = 750;
    public ModNPC ModNPC;

    public bool HasValidTarget => target >= 0 && target < Main.maxPlayers && Main.player[target].active && !Main.player[target].dead;

    public void SetDefaults(int Type)
    {
        int slot = whoAmI;
        type = Type;
        aiStyle = 0;
        Array.Clear(ai);
        Array.Clear(localAI);
        Array.Clear(immune);
        target = Main.maxPlayers;
        friendly = townNPC = boss = noGravity = noTileCollide = dontTakeDamage = onFire2 = justHit = false;
        collideX = collideY = false;
        lastInteraction = Main.maxPlayers;
        realLife = -1;
        velocity = Vector2.Zero;
        direction = 1;
        timeLeft = 750;
        gravity = 0.3f;
        maxFallSpeed = 10f;
        whoAmI = slot;
        ModNPC = NPCLoader.GetNPC(Type);
        if (!ContentData.Npcs.TryGetValue(Type, out var data))
        {
            width = height = 16;
            life = lifeMax = 1;
            damage = defense = 0;
            knockBackResist = 1f;
            value = 0f;
            return;
        }

        width = data.Width;
        height = data.Height;
        life = lifeMax = data.Life;
        damage = data.Damage;
        defense = data.Defense;
        knockBackResist = data.KnockBackResist;
        aiStyle = data.AiStyle;
        value = data.Value;
        boss = data.Boss;
        townNPC = friendly = data.Town;
        noGravity = data.NoGravity;
        noTileCollide = data.NoTileCollide;
    }

    /// <summary>Creates an NPC standing on (X, Y) (bottom centre); the slot, or maxNPCs when every slot is taken.</summary>
    public static int NewNPC(IEntitySource source, int X, int Y, int Type, int Start = 0)
    {
        for (int i = Start; i < Main.maxNPCs; i++)
        {
            var npc = Main.npc[i];
            if (npc.active)
            {
                continue;
            }

            npc.whoAmI = i;
            npc.SetDefaults(Type);
            npc.Bottom = new Vector2(X, Y);
            npc.oldPosition = npc.position;
            npc.active = true;
            npc.TargetClosest();
            return i;
        }

        return Main.maxNPCs;
    }

    // ---- The tick -----------------------------------------------------------------------------

    public void UpdateNPC(int i)
    {
        whoAmI = i;
        if (!active)
        {
            return;
        }

        UpdateNPC_UpdateGravity();
        VanillaAI();
        if (!active)
        {
            return;
        }

        if (!noGravity)
        {
            velocity.Y = Math.Min(velocity.Y + gravity, maxFallSpeed);
        }

        for (int p = 0; p < immune.Length; p++)
        {
            if (immune[p] > 0)
            {
                immune[p]--;
            }
        }

        if (Math.Abs(velocity.X) < 0.005f)
        {
            velocity.X = 0f;
        }

        if (noTileCollide)
        {
            oldPosition = position;
            position += velocity;
        }
        else
        {
            UpdateCollision();
        }

        justHit = false;
        if (lavaWet && !boss && !townNPC && Main.netMode != NetmodeID.MultiplayerClient)
        {
            StrikeNPC(new HitInfo { Damage = 50, DamageType = DamageClass.Default }, noPlayerInteraction: true);
        }

        CheckDespawn();
    }

    /// <summary>The fall acceleration and speed limit for this tick (slower in water).</summary>
    private void UpdateNPC_UpdateGravity()
    {
        gravity = wet ? 0.2f : 0.3f;
        maxFallSpeed = wet ? 5f : 10f;
    }

    /// <summary>Moves by the velocity through the tiles, noting what it ran into.</summary>
    private void UpdateCollision()
    {
        oldPosition = position;
        oldVelocity = velocity;
        wet = Collision.WetCollision(position, width, height);
        lavaWet = Collision.LavaCollision(position, width, height);
        var moved = Collision.TileCollision(position, velocity, width, height);
        collideX = moved.X != velocity.X;
        collideY = moved.Y != velocity.Y;
        velocity = moved;
        position += velocity;
    }

    private void CheckDespawn()
    {
        if (townNPC || Main.netMode == NetmodeID.MultiplayerClient)
        {
            return;
        }

        bool near = false;
        for (int p = 0; p < Main.maxPlayers && !near; p++)
        {
            near = Main.player[p].active && Vector2.Distance(Main.player[p].Center, Center) < 3000f;
        }

        timeLeft = near ? 750 : timeLeft - 1;
        if (timeLeft <= 0)
        {
            active = false;
        }
    }

    /// <summary>Targets the nearest living player, ignoring ones this type may not aggro; aggro counts as distance taken off.</summary>
    public void TargetClosest(bool faceTarget = true)
    {
        float best = 4000f;
        target = Main.maxPlayers;
        for (int p = 0; p < Main.maxPlayers; p++)
        {
            var player = Main.player[p];
            if (!player.active || player.dead || player.npcTypeNoAggro[type])
            {
                continue;
            }

            float distance = Math.Abs(player.Center.X - Center.X) + Math.Abs(player.Center.Y - Center.Y) - player.aggro;
            if (distance < best)
            {
                best = distance;
                target = p;
            }
        }

        if (faceTarget && HasValidTarget)
        {
            direction = Main.player[target].Center.X < Center.X ? -1 : 1;
        }
    }

    // ---- AI -----------------------------------------------------------------------------------

    public void VanillaAI()
    {
        // Only styles 1, 2, 3, 4 and 7 act here. These numbers are Terraria's slime, demon eye,
        // fighter, Eye of Cthulhu and passive AIs, but each is much simpler in this stub. Any
        // other style leaves the NPC to gravity and collision alone.
        switch (aiStyle)
        {
            case 1:
                AI_Slime();
                break;
            case 2:
                AI_Flier();
                break;
            case 3:
                AI_Fighter();
                break;
            case 4:
                AI_Boss();
                break;
            case 7:
                AI_Passive();
                break;
        }
    }

    /// <summary>Waits on the ground, then hops toward the target; every third hop is a big one.</summary>
    private void AI_Slime()
    {
        if (velocity.Y != 0f)
        {
            if (direction > 0 && velocity.X < 2f || direction < 0 && velocity.X > -2f)
            {
                velocity.X += 0.05f * direction;
            }

            return;
        }

        velocity.X *= 0.8f;
        if (Math.Abs(velocity.X) < 0.1f)
        {
            velocity.X = 0f;
        }

        ai[0] += justHit ? 10f : 1f;
        if (ai[0] < 60f)
        {
            return;
        }

        ai[0] = 0f;
        ai[1]++;
        TargetClosest();
        if (!HasValidTarget)
        {
            direction = Main.rand.Next(2) == 0 ? -1 : 1;
        }

        bool big = ai[1] % 3 == 0;
        velocity.Y = big ? -8f : -6f;
        velocity.X = (big ? 3f : 2f) * direction;
    }

    /// <summary>Flies toward the target, bouncing off tiles; with no target (or by day) it drifts up and away.</summary>
    private void AI_Flier()
    {
        TargetClosest();
        if (HasValidTarget && !Main.dayTime)
        {
            var to = Main.player[target].Center - Center;
            velocity.X = MathHelper.Clamp(velocity.X + 0.1f * Math.Sign(to.X), -4f, 4f);
            velocity.Y = MathHelper.Clamp(velocity.Y + 0.04f * Math.Sign(to.Y), -1.5f, 1.5f);
        }
        else
        {
            velocity.Y = Math.Max(velocity.Y - 0.04f, -3f);
        }

        if (collideX)
        {
            velocity.X = -oldVelocity.X * 0.5f;
        }

        if (collideY)
        {
            velocity.Y = -oldVelocity.Y * 0.5f;
        }
    }

    /// <summary>Walks toward the target (or on, turning at walls) and jumps when blocked.</summary>
    private void AI_Fighter()
    {
        TargetClosest();
        if (!HasValidTarget && collideX && velocity.Y == 0f)
        {
            direction = -direction;
        }

        const float max = 1.5f;
        const float acceleration = 0.07f;
        if (velocity.X < -max || velocity.X > max)
        {
            if (velocity.Y == 0f)
            {
                velocity.X *= 0.8f;
            }
        }
        else
        {
            velocity.X = MathHelper.Clamp(velocity.X + acceleration * direction, -max, max);
        }

        if (velocity.Y == 0f && collideX)
        {
            velocity.Y = -6.5f;
        }
    }

    /// <summary>Hovers above the target, dashing at it every few seconds; leaves when nobody is left.</summary>
    private void AI_Boss()
    {
        TargetClosest();
        if (!HasValidTarget)
        {
            velocity.Y -= 0.1f;
            if (++ai[3] > 300f)
            {
                active = false;
            }

            return;
        }

        var player = Main.player[target];
        ai[2]++;
        if (ai[1] == 0f)
        {
            var to = player.Center + new Vector2(0f, -250f) - Center;
            if (to != Vector2.Zero)
            {
                velocity = (velocity * 20f + Vector2.Normalize(to) * 6f) / 21f;
            }

            if (ai[2] >= 200f)
            {
                (ai[1], ai[2]) = (1f, 0f);
                var dash = player.Center - Center;
                velocity = dash == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(dash) * 10f;
                SoundEngine.PlaySound(SoundID.NPCHit, (int)position.X, (int)position.Y, 1, 1f, 0f);
            }
        }
        else if (ai[2] >= 40f)
        {
            (ai[1], ai[2]) = (0f, 0f);
        }
    }

    /// <summary>Stands or wanders for a while, then chooses again.</summary>
    private void AI_Passive()
    {
        if (--ai[0] <= 0f)
        {
            ai[0] = 60 + Main.rand.Next(240);
            ai[1] = Main.rand.Next(3) == 0 ? 0f : 1f;
            direction = Main.rand.Next(2) == 0 ? -1 : 1;
        }

        if (ai[1] == 0f)
        {
            velocity.X *= 0.8f;
            return;
        }

        velocity.X = MathHelper.Clamp(velocity.X + 0.1f * direction, -1f, 1f);
        if (velocity.Y == 0f && collideX)
        {
            velocity.Y = -5f;
        }
    }

    // ---- Hits and death -----------------------------------------------------------------------

    /// <summary>Takes a hit: life lost, a damage number, knockback, and death when life runs out; the damage dealt.</summary>
    public int StrikeNPC(HitInfo hit, bool fromNet = false, bool noPlayerInteraction = false)
    {
        if (!active || life <= 0 || dontTakeDamage)
        {
            return 0;
        }

        // In tModLoader, HitInfo.Damage is already the final life lost, with defense and crits
        // worked in before the strike. Here StrikeNPC itself takes off half the defense and
        // doubles a crit. For example, 20 damage on defense 6 deals 17, or 34 as a crit.
        int dealt = Math.Max(1, (int)(hit.Damage - defense * 0.5));
        if (hit.Crit)
        {
            dealt *= 2;
        }

        if (!noPlayerInteraction)
        {
            lastInteraction = Main.myPlayer;
        }

        life -= dealt;
        justHit = true;
        CombatText.NewText(Hitbox, hit.Crit ? CombatText.DamagedHostileCrit : CombatText.DamagedHostile, dealt.ToString(), hit.Crit);
        // Every NPC plays the same hit sound here, where Terraria plays the NPC's own HitSound.
        SoundEngine.PlaySound(SoundID.NPCHit, (int)position.X, (int)position.Y, 1, 1f, 0f);
        ApplyKnockback(hit.Knockback, dealt, hit.HitDirection);
        checkDead();
        return dealt;
    }

    private void ApplyKnockback(float knockback, int dealt, int hitDirection)
    {
        float force = knockback * knockBackResist * (onFire2 ? 1.1f : 1f);
        if (force <= 0f || hitDirection == 0)
        {
            return;
        }

        // Soft caps: the excess over 8, 10, 12 and 14 is scaled by 0.9, 0.8, 0.7 and 0.6, and 16 is the most.
        foreach (var (over, scale) in new[] { (8f, 0.9f), (10f, 0.8f), (12f, 0.7f), (14f, 0.6f) })
        {
            force = force > over ? over + (force - over) * scale : force;
        }

        force = Math.Min(force, 16f);
        if (dealt * (Main.expertMode ? 15 : 10) <= lifeMax)
        {
            velocity.Y = -force * (noGravity ? 0.5f : 0.75f) * knockBackResist;
            velocity.X = force * hitDirection * knockBackResist;
            return;
        }

        // A velocity against the hit is first cancelled by one force, then pushed by another.
        if (hitDirection < 0 && velocity.X > -force)
        {
            velocity.X = Math.Max(velocity.X - (velocity.X > 0f ? force : 0f) - force, -force);
        }
        else if (hitDirection > 0 && velocity.X < force)
        {
            velocity.X = Math.Min(velocity.X + (velocity.X < 0f ? force : 0f) + force, force);
        }

        force *= type == NPCID.SnowFlinx ? 1.5f : 1f;
        float limit = force * (noGravity ? -0.5f : -0.75f);
        if (velocity.Y > limit)
        {
            velocity.Y = Math.Max(velocity.Y + limit, limit);
        }
    }

    /// <summary>An NPC out of life dies: it is removed and drops its loot.</summary>
    public void checkDead()
    {
        if (!active || life > 0)
        {
            return;
        }

        life = 0;
        active = false;
        // Every type gets one fixed death sound and gore 0 here, where Terraria plays the NPC's
        // DeathSound and leaves gore from its hit effects.
        SoundEngine.PlaySound(SoundID.NPCKilled, (int)position.X, (int)position.Y, 1, 1f, 0f);
        Gore.NewGore(position, velocity, 0);
        if (Main.netMode != NetmodeID.MultiplayerClient)
        {
            NPCLoot();
        }
    }

    /// <summary>Drops the NPC's items and its value in coins.</summary>
    public void NPCLoot()
    {
        // Drops here come from a fixed list of item, min and max. tModLoader instead rolls the
        // NPC's rules from its item drop database.
        if (!ContentData.Npcs.TryGetValue(type, out var data))
        {
            return;
        }

        for (int d = 0; d < data.Drops.Length; d++)
        {
            ref var drop = ref data.Drops[d];
            Item.NewItem(null, (int)position.X, (int)position.Y, width, height, drop.Item, Main.rand.Next(drop.Min, drop.Max + 1));
        }

        long coins = (long)(value * (0.8f + Main.rand.NextFloat() * 0.4f));
        foreach (int coin in new[] { ItemID.PlatinumCoin, ItemID.GoldCoin, ItemID.SilverCoin, ItemID.CopperCoin })
        {
            long count = coins / Player.CoinValue(coin);
            coins %= Player.CoinValue(coin);
            if (count > 0)
            {
                Item.NewItem(null, (int)position.X, (int)position.Y, width, height, coin, (int)count);
            }
        }
    }

    /// <summary>Turns this NPC into another type where it stands, keeping its share of life.</summary>
    public void Transform(int newType)
    {
        var bottom = Bottom;
        float share = lifeMax > 0 ? life / (float)lifeMax : 1f;
        int facing = direction;
        SetDefaults(newType);
        Bottom = bottom;
        life = Math.Max(1, (int)(lifeMax * share));
        direction = facing;
        active = true;
        TargetClosest();
    }

    // ---- Spawning -----------------------------------------------------------------------------

    /// <summary>For each player, maybe spawns an enemy off to the side on the ground: one chance in spawnRate a tick while fewer than maxSpawns are near.</summary>
    public static void SpawnNPC()
    {
        if (Main.netMode == NetmodeID.MultiplayerClient)
        {
            return;
        }

        for (int p = 0; p < Main.maxPlayers; p++)
        {
            var player = Main.player[p];
            if (!player.active || player.dead)
            {
                continue;
            }

            spawnRate = Main.dayTime ? defaultSpawnRate : defaultSpawnRate / 2;
            maxSpawns = Main.dayTime ? defaultMaxSpawns : defaultMaxSpawns * 3 / 2;
            NPCLoader.EditSpawnRate(player, ref spawnRate, ref maxSpawns);
            if (maxSpawns <= 0 || CountEnemiesNear(player) >= maxSpawns || Main.rand.Next(Math.Max(1, spawnRate)) != 0)
            {
                continue;
            }

            // Only five types can spawn here, chosen by day or night alone. Terraria chooses
            // spawns by biome, depth, events and world progress.
            int type = Main.dayTime
                ? Main.rand.Next(4) switch { 0 => NPCID.BlueSlime, 1 => NPCID.Bunny, _ => NPCID.GreenSlime }
                : Main.rand.Next(2) == 0 ? NPCID.Zombie : NPCID.DemonEye;
            if (FindSpawnTile(player, out int x, out int y))
            {
                NewNPC(null, x * 16 + 8, y * 16, type);
            }
        }
    }

    private static int CountEnemiesNear(Player player)
    {
        int count = 0;
        for (int i = 0; i < Main.maxNPCs; i++)
        {
            var npc = Main.npc[i];
            if (npc.active && !npc.townNPC && !npc.friendly && !NPCID.Sets.CountsAsCritter[npc.type]
                && Vector2.Distance(npc.Center, player.Center) < SpawnCountRange)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>A tile column 35 to 55 tiles to either side of the player with open air (3 tiles) standing on solid ground; y is the ground tile.</summary>
    private static bool FindSpawnTile(Player player, out int x, out int y)
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            int side = Main.rand.Next(2) == 0 ? -1 : 1;
            x = (int)(player.Center.X / 16f) + side * Main.rand.Next(35, 56);
            if (x < 10 || x >= Main.maxTilesX - 10)
            {
                continue;
            }

            int from = Math.Max(5, (int)(player.Center.Y / 16f) - 30);
            int to = Math.Min(Main.maxTilesY - 5, (int)(player.Center.Y / 16f) + 30);
            for (y = from; y < to; y++)
            {
                bool ground = Collision.SolidCollision(new Vector2(x * 16, y * 16), 16, 16);
                bool air = !Collision.SolidCollision(new Vector2(x * 16, (y - 3) * 16), 16, 48);
                if (ground && air && !Collision.WetCollision(new Vector2(x * 16, (y - 3) * 16), 16, 48))
                {
                    return true;
                }
            }
        }

        x = y = 0;
        return false;
    }
}
