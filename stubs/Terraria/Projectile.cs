// Part of the host stand-in (stubs/Terraria): projectiles: a few AI styles (straight shots, arrows
// that start to fall, magic bolts, hooks, a minion, fishing bobbers), tile collision and hits.
using Microsoft.Xna.Framework;
using Terraria.Audio;
using Terraria.DataStructures;
using Terraria.ID;
using Terraria.ModLoader;

namespace Terraria;

public partial class Projectile : Entity
{
    /// <summary>Ticks a bite lasts before the fish gets away.</summary>
    public const int BiteTime = 60;

    public int type;
    public int aiStyle;
    public float[] ai = new float[3];
    public float[] localAI = new float[3];
    public int owner = Main.maxPlayers;
    public int damage;
    public float knockBack;
    public int CritChance;
    public DamageClass DamageType = DamageClass.Default;
    public bool friendly;
    public bool hostile;
    public int penetrate = 1;
    public int timeLeft = 3600;
    public int extraUpdates;
    public int numUpdates;
    public bool tileCollide = true;
    public bool bobber;
    public bool minion;
    public bool sentry;
    public bool npcProj;
    public float rotation;
    public bool usesLocalNPCImmunity;
    public int localNPCHitCooldown = -2;
    public int[] localNPCImmunity = new int[Main.maxNPCs + 1];
    public bool usesIDStaticNPCImmunity;
    public int idStaticNPCHitCooldown = -1;

    public void SetDefaults(int Type)
    {
        int slot = whoAmI;
        type = Type;
        Array.Clear(ai);
        Array.Clear(localAI);
        Array.Clear(localNPCImmunity);
        owner = Main.maxPlayers;
        damage = 0;
        knockBack = 0f;
        CritChance = 0;
        velocity = Vector2.Zero;
        rotation = 0f;
        direction = 1;
        numUpdates = 0;
        sentry = npcProj = false;
        wet = lavaWet = false;
        usesLocalNPCImmunity = usesIDStaticNPCImmunity = false;
        localNPCHitCooldown = -2;
        idStaticNPCHitCooldown = -1;
        whoAmI = slot;
        var data = ContentData.Projectiles.TryGetValue(Type, out var found) ? found : new ProjectileData("", 8, 8, 0, 1, 3600);
        width = data.Width;
        height = data.Height;
        aiStyle = data.AiStyle;
        penetrate = data.Penetrate;
        timeLeft = data.TimeLeft;
        extraUpdates = data.ExtraUpdates;
        tileCollide = data.TileCollide;
        friendly = data.Friendly;
        hostile = data.Hostile;
        bobber = data.Bobber;
        minion = data.Minion;
        DamageType = data.DamageType;
        if (minion)
        {
            usesLocalNPCImmunity = true;
            localNPCHitCooldown = 20;
        }
    }

    /// <summary>Creates a projectile centred on position; the slot, or maxProjectiles when every slot is taken.</summary>
    public static int NewProjectile(IEntitySource spawnSource, Vector2 position, Vector2 velocity, int Type, int Damage,
        float KnockBack, int Owner = -1, float ai0 = 0f, float ai1 = 0f, float ai2 = 0f)
    {
        var projectiles = Main.projectile;
        for (int i = 0; i < Main.maxProjectiles; i++)
        {
            var projectile = projectiles[i];
            if (projectile.active)
            {
                continue;
            }

            projectile.whoAmI = i;
            projectile.SetDefaults(Type);
            projectile.Center = position;
            projectile.oldPosition = projectile.position;
            projectile.velocity = velocity;
            projectile.damage = Damage;
            projectile.knockBack = KnockBack;
            projectile.owner = Owner == -1 ? Main.myPlayer : Owner;
            (projectile.ai[0], projectile.ai[1], projectile.ai[2]) = (ai0, ai1, ai2);
            projectile.direction = velocity.X < 0f ? -1 : 1;
            projectile.rotation = (float)Math.Atan2(velocity.Y, velocity.X);
            projectile.active = true;
            return i;
        }

        return Main.maxProjectiles;
    }

    // ---- The tick -----------------------------------------------------------------------------

    /// <summary>One tick: extraUpdates + 1 steps of AI, movement through tiles, and hits.</summary>
    public void Update(int i)
    {
        whoAmI = i;
        if (!active)
        {
            return;
        }

        for (numUpdates = extraUpdates; numUpdates >= 0 && active; numUpdates--)
        {
            Step();
        }

        for (int n = 0; n < localNPCImmunity.Length; n++)
        {
            if (localNPCImmunity[n] > 0)
            {
                localNPCImmunity[n]--;
            }
        }
    }

    private void Step()
    {
        oldPosition = position;
        oldVelocity = velocity;
        AI();
        if (!active)
        {
            return;
        }

        wet = Collision.WetCollision(position, width, height);
        if (tileCollide)
        {
            var moved = Collision.TileCollision(position, velocity, width, height, true, true);
            if (moved != velocity && !OnTileCollide(moved))
            {
                return;
            }
        }

        position += velocity;
        if (friendly && owner == Main.myPlayer || hostile)
        {
            Damage();
        }

        if (active && --timeLeft <= 0)
        {
            Kill();
        }
    }

    /// <summary>What a tile hit does: bobbers and minions stop, everything else breaks; false when it broke.</summary>
    private bool OnTileCollide(Vector2 moved)
    {
        if (bobber)
        {
            velocity = new Vector2(moved.X * 0.5f, moved.Y);
            return true;
        }

        position += moved;
        Kill();
        return false;
    }

    private void AI()
    {
        // Only aiStyles 1, 7, 26, 29 and 61 have behaviour here; every other style only turns to
        // face its velocity, unlike Terraria, where most styles move and act in their own way.
        switch (aiStyle)
        {
            case 1:
                // Arrows fly straight for 15 ticks, then fall.
                if (++ai[0] >= 15f)
                {
                    velocity.Y = Math.Min(velocity.Y + 0.1f, 16f);
                }

                rotation = (float)Math.Atan2(velocity.Y, velocity.X);
                break;
            case 29:
                Dust.NewDust(position, width, height, 86, 0f, 0f, 100, default, 1.2f);
                Lighting.AddLight((int)(Center.X / 16f), (int)(Center.Y / 16f), 0.6f, 0.2f, 0.8f);
                rotation = (float)Math.Atan2(velocity.Y, velocity.X);
                break;
            case 7:
                if (++ai[0] > 25f)
                {
                    Kill();
                }

                break;
            case 26:
                AI_Minion();
                break;
            case 61:
                AI_Bobber();
                break;
            default:
                rotation = (float)Math.Atan2(velocity.Y, velocity.X);
                break;
        }
    }

    /// <summary>Follows its owner and flies at the nearest enemy within reach; lives while the owner keeps the minion's buff.</summary>
    private void AI_Minion()
    {
        var player = Main.player[owner];
        // Any minion here lives only while its owner has the baby slime buff, unlike Terraria,
        // where each minion type checks for its own buff.
        if (!player.active || player.dead || player.FindBuffIndex(BuffID.BabySlime) < 0)
        {
            Kill();
            return;
        }

        timeLeft = 2;
        player.slotsMinions += 1f;
        NPC chase = null;
        float best = 500f;
        for (int n = 0; n < Main.maxNPCs; n++)
        {
            var npc = Main.npc[n];
            float distance = Vector2.Distance(npc.Center, Center);
            if (npc.active && !npc.friendly && npc.damage > 0 && !npc.dontTakeDamage && distance < best)
            {
                (chase, best) = (npc, distance);
            }
        }

        var goal = chase?.Center ?? player.Center + new Vector2(-player.direction * 40f, -40f);
        var to = goal - Center;
        if (to.Length() > 2000f)
        {
            Center = player.Center;
            velocity = Vector2.Zero;
        }
        else if (to.Length() > 20f)
        {
            velocity = (velocity * 20f + Vector2.Normalize(to) * (chase != null ? 8f : 6f)) / 21f;
        }
        else
        {
            velocity *= 0.9f;
        }

        direction = velocity.X < 0f ? -1 : 1;
    }

    /// <summary>
    /// Falls until it floats on water, then waits for a bite while its owner has bait. ai[0] is 0
    /// while fishing (1 once reeled), ai[1] is negative during a bite (counting up to 0, when the
    /// fish gets away), localAI[0] counts the wait, ai[2] is the wait's length, and localAI[1] is
    /// the catch: an item type, or minus the type of an enemy.
    /// </summary>
    private void AI_Bobber()
    {
        var player = Main.player[owner];
        if (!player.active || player.dead || player.HeldItem.fishingPole <= 0 || ai[0] != 0f
            || Vector2.Distance(player.Center, Center) > 2000f)
        {
            Kill();
            return;
        }

        if (!wet)
        {
            velocity.X *= 0.99f;
            velocity.Y = Math.Min(velocity.Y + 0.2f, 10f);
            return;
        }

        velocity.X *= 0.9f;
        velocity.Y = Math.Max(velocity.Y * 0.5f - 0.2f, -1f);
        if (ai[1] < 0f)
        {
            if (++ai[1] >= 0f)
            {
                ai[1] = 0f;
                localAI[0] = 0f;
                localAI[1] = 0f;
            }

            return;
        }

        if (!player.HasBait())
        {
            return;
        }

        if (ai[2] <= 0f)
        {
            ai[2] = 90 + Main.rand.Next(150);
        }

        if (++localAI[0] < ai[2])
        {
            return;
        }

        // The catch is one of three fixed outcomes: a roll of 0 or 1 gives a blue slime (20%), 2
        // gives an old shoe (10%), and 3 to 9 give a bass (70%). Terraria instead draws from
        // fishing loot that depends on pole, bait, biome and depth.
        int roll = Main.rand.Next(10);
        localAI[1] = roll < 2 ? -NPCID.BlueSlime : roll < 3 ? ItemID.OldShoe : ItemID.Bass;
        ai[1] = -BiteTime;
        ai[2] = 0f;
        velocity.Y = 2f;
        SoundEngine.PlaySound(SoundID.Splash, (int)position.X, (int)position.Y, 0, 1f, 0f);
    }

    /// <summary>Hits what it touches: friendly projectiles strike NPCs, hostile ones hurt players.</summary>
    public void Damage()
    {
        if (damage <= 0)
        {
            return;
        }

        var box = Hitbox;
        if (friendly)
        {
            for (int n = 0; n < Main.maxNPCs; n++)
            {
                var npc = Main.npc[n];
                if (!npc.active || npc.friendly || npc.dontTakeDamage || !box.Intersects(npc.Hitbox)
                    || (usesLocalNPCImmunity ? localNPCImmunity[n] > 0 : npc.immune[owner] > 0))
                {
                    continue;
                }

                var hit = new NPC.HitInfo
                {
                    Damage = damage,
                    Crit = Main.rand.Next(100) < CritChance,
                    Knockback = knockBack,
                    HitDirection = velocity.X < 0f ? -1 : velocity.X > 0f ? 1 : direction,
                    DamageType = DamageType
                };
                npc.StrikeNPC(hit);
                if (usesLocalNPCImmunity)
                {
                    localNPCImmunity[n] = localNPCHitCooldown;
                }
                else
                {
                    npc.immune[owner] = 10;
                }

                if (penetrate > 0 && --penetrate == 0)
                {
                    Kill();
                    return;
                }
            }
        }

        if (hostile)
        {
            for (int p = 0; p < Main.maxPlayers; p++)
            {
                var player = Main.player[p];
                if (player.active && !player.dead && box.Intersects(player.Hitbox)
                    && player.Hurt(damage, velocity.X < 0f ? -1 : 1) > 0 && penetrate > 0 && --penetrate == 0)
                {
                    Kill();
                    return;
                }
            }
        }
    }

    /// <summary>Ends the projectile, with a puff of dust where it was.</summary>
    public void Kill()
    {
        if (!active)
        {
            return;
        }

        active = false;
        timeLeft = 0;
        // Ending a projectile here only gives generic dust and a dig sound, unlike Terraria, where
        // each projectile type has its own death effects and mod hooks.
        if (!bobber && !minion && !Main.projHook[type])
        {
            Dust.NewDust(position, width, height, 0, 0f, 0f, 0, default, 1f);
            SoundEngine.PlaySound(SoundID.Dig, (int)position.X, (int)position.Y, 1, 1f, 0f);
        }
    }
}
