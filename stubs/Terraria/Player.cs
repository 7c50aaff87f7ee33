// Part of the host stand-in (stubs/Terraria): the player: stats, buffs, movement, item use and
// inventory. Main's loop calls Update(i) once a tick for each active player.
using Microsoft.Xna.Framework;
using Terraria.Audio;
using Terraria.DataStructures;
using Terraria.ID;
using Terraria.ModLoader;

namespace Terraria;

public partial class Player : Entity
{
    public const int MaxBuffs = 44;
    public const int InventorySlots = 59;
    /// <summary>Ticks of potion sickness after a healing potion.</summary>
    public const int PotionDelayTime = 3600;
    public const int RespawnTime = 600;
    /// <summary>Fall distance in tiles that does no damage yet.</summary>
    public const int SafeFall = 25;

    /// <summary>The player's defense for this tick: armor plus bonuses, scaled last by FinalMultiplier.</summary>
    public struct DefenseStat
    {
        public int Positive;
        public float FinalMultiplier;

        public static DefenseStat Default => new() { FinalMultiplier = 1f };

        public static DefenseStat operator +(DefenseStat stat, int value)
        {
            stat.Positive += value;
            return stat;
        }

        public static implicit operator int(DefenseStat stat) => (int)(stat.Positive * stat.FinalMultiplier);
    }

    public struct CompositeArmData
    {
        public bool enabled;
    }

    /// <summary>The personal storage (piggy bank).</summary>
    public sealed class BankStorage
    {
        public Item[] item = Items(40);
    }

    public static int jumpHeight = 15;
    public static float jumpSpeed = 5.01f;
    public static int tileRangeX = 5;
    public static int tileRangeY = 4;

    public string name = "Player";
    public int team;
    public bool dead;
    public int respawnTimer;

    public int statLife = 100;
    public int statLifeMax = 100;
    public int statLifeMax2 = 100;
    public int statMana = 20;
    public int statManaMax = 20;
    public int statManaMax2 = 20;
    public DefenseStat statDefense = DefenseStat.Default;
    public float endurance;
    public int lifeRegen;
    public int lifeRegenCount;
    public int manaRegenDelay;
    public float luck;
    public float manaCost = 1f;
    public int potionDelay;
    public int breath = 200;
    public int breathMax = 200;
    public int breathCD;
    public bool gills;

    public bool immune;
    public int immuneTime;
    public bool immuneNoBlink;
    public int immuneAlpha;
    public int[] hurtCooldowns = new int[4];
    public bool creativeGodMode;

    public bool noFallDmg;
    public bool noKnockback;
    public bool lavaImmune;
    public bool fireWalk;
    public bool waterWalk;
    public bool waterWalk2;
    public bool findTreasure;
    public bool detectCreature;
    public bool nightVision;
    public bool dangerSense;
    public bool biomeSight;
    public bool sonarPotion;
    public int aggro;
    public bool[] npcTypeNoAggro = new bool[NPCLoader.NPCCount];

    public float gravDir = 1f;
    public int forcedGravity;
    public float gravity = 0.4f;
    public float maxFallSpeed = 10f;
    public int fallStart;
    public float maxRunSpeed = 3f;
    public float accRunSpeed = 3f;
    public float runAcceleration = 0.08f;
    public float runSlowdown = 0.2f;
    public float jumpSpeedBoost;
    public int jump;
    public bool releaseJump = true;
    public bool onGround;
    public float wingTime;
    public int wingTimeMax;
    public int wingFrame;
    public int rocketTime;
    public int rocketTimeMax;
    public int[] grappling = Enumerable.Repeat(-1, 20).ToArray();
    public Mount mount = new();

    public int maxMinions = 1;
    public float slotsMinions;
    public int maxTurrets = 1;

    public bool controlLeft;
    public bool controlRight;
    public bool controlUp;
    public bool controlDown;
    public bool controlJump;
    public bool controlUseItem;
    public bool releaseUseItem = true;
    public bool mouseInterface;

    public Item[] inventory = Items(InventorySlots);
    public Item[] armor = Items(20);
    public Item[] dye = Items(10);
    public Item[] miscEquips = Items(5);
    public Item[] miscDyes = Items(5);
    public BankStorage bank = new();
    public int selectedItem;
    public int itemAnimation;
    public int itemAnimationMax;
    public int itemTime;
    public int itemTimeMax;
    public Vector2 itemLocation;
    public float itemRotation;
    public Item lastVisualizedSelectedItem = new();
    public int heldProj = -1;
    public float HeightOffsetHitboxCenter;

    public int[] buffType = new int[MaxBuffs];
    public int[] buffTime = new int[MaxBuffs];

    public Rectangle bodyFrame = new(0, 0, 40, 56);
    public Rectangle legFrame = new(0, 0, 40, 56);
    public Rectangle headFrame = new(0, 0, 40, 56);
    public CompositeArmData compositeFrontArm;
    public CompositeArmData compositeBackArm;
    public int cHead;
    public float gfxOffY;
    public int legFrameCounter;

    /// <summary>The tile being mined and the damage done to it so far.</summary>
    private Point _mining = new(-1, -1);
    private int _miningDamage;
    /// <summary>Set when the current use reeled in a bobber, so that use casts nothing.</summary>
    private bool _reeled;

    /// <summary>A fresh player with a starter kit: tools, weapons with ammo, potions, blocks, bait and copper armor.</summary>
    public Player()
    {
        width = 20;
        height = 42;
        int[] kit =
        [
            ItemID.IronBroadsword, ItemID.IronPickaxe, ItemID.IronAxe, ItemID.IronHammer, ItemID.WoodenBow,
            ItemID.Musket, ItemID.AmethystStaff, ItemID.WoodFishingPole, ItemID.HealingPotion, ItemID.ManaPotion,
            ItemID.DirtBlock, ItemID.Torch, ItemID.Worm
        ];
        for (int i = 0; i < kit.Length; i++)
        {
            inventory[i].SetDefaults(kit[i]);
            inventory[i].stack = Math.Min(inventory[i].maxStack, 10);
        }

        inventory[10].stack = 99;
        inventory[50].SetDefaults(ItemID.SilverCoin);
        inventory[50].stack = 20;
        inventory[54].SetDefaults(ItemID.WoodenArrow);
        inventory[54].stack = 250;
        inventory[55].SetDefaults(ItemID.MusketBall);
        inventory[55].stack = 250;
        armor[0].SetDefaults(ItemID.CopperHelmet);
        armor[1].SetDefaults(ItemID.CopperChainmail);
        armor[2].SetDefaults(ItemID.CopperGreaves);
    }

    public Item HeldItem => inventory[selectedItem];

    private static Item[] Items(int count)
    {
        var items = new Item[count];
        for (int i = 0; i < count; i++)
        {
            items[i] = new Item();
        }

        return items;
    }

    // ---- The tick -------------------------------------------------------------------------------

    public void Update(int i)
    {
        whoAmI = i;
        if (!active)
        {
            return;
        }

        PlayerLoader.PreUpdate(this);
        ResetEffects();
        UpdateImmunity();
        if (dead)
        {
            UpdateDead();
            PlayerLoader.PostUpdate(this);
            return;
        }

        UpdateEquips();
        UpdateBuffs();
        mount.UpdateEffects(this);
        if (potionDelay > 0)
        {
            potionDelay--;
        }

        PlayerLoader.PreUpdateMovement(this);
        UpdateMovement();
        ItemCheck();
        if (!dead)
        {
            CollideWithNPCs();
            UpdateRegen();
        }

        UpdateFrames();
        PlayerLoader.PostUpdate(this);
    }

    /// <summary>Puts back every per-tick effect before equipment, buffs and mods set them again.</summary>
    public void ResetEffects()
    {
        statLifeMax2 = statLifeMax;
        statManaMax2 = statManaMax;
        statDefense = DefenseStat.Default;
        endurance = 0f;
        lifeRegen = 0;
        manaCost = 1f;
        maxRunSpeed = 3f;
        accRunSpeed = 3f;
        runAcceleration = 0.08f;
        jumpSpeedBoost = 0f;
        jumpHeight = 15;
        jumpSpeed = 5.01f;
        tileRangeX = 5;
        tileRangeY = 4;
        gravity = 0.4f;
        maxFallSpeed = 10f;
        noFallDmg = noKnockback = lavaImmune = fireWalk = waterWalk = waterWalk2 = gills = false;
        findTreasure = detectCreature = nightVision = dangerSense = biomeSight = sonarPotion = false;
        aggro = 0;
        Array.Clear(npcTypeNoAggro);
        wingTimeMax = 0;
        rocketTimeMax = 0;
        maxMinions = 1;
        slotsMinions = 0f;
    }

    private void UpdateImmunity()
    {
        if (immuneTime > 0)
        {
            immuneTime--;
        }

        immune = immuneTime > 0;
        immuneAlpha = immune && !immuneNoBlink && immuneTime / 4 % 2 == 0 ? 128 : 0;
        for (int i = 0; i < hurtCooldowns.Length; i++)
        {
            if (hurtCooldowns[i] > 0)
            {
                hurtCooldowns[i]--;
            }
        }
    }

    private void UpdateDead()
    {
        velocity = Vector2.Zero;
        itemAnimation = 0;
        itemTime = 0;
        if (respawnTimer > 0)
        {
            respawnTimer--;
        }

        if (respawnTimer <= 0)
        {
            Spawn(PlayerSpawnContext.ReviveFromDeath);
        }
    }

    private void UpdateEquips()
    {
        for (int slot = 0; slot < 10; slot++)
        {
            var item = armor[slot];
            // Slot 8 opens in Expert mode alone here, and slot 9 never opens. Terraria opens slot
            // 8 only after a Demon Heart is used in Expert or Master mode, and opens slot 9 in
            // Master mode.
            if (item.IsAir || slot >= 3 && !IsItemSlotUnlockedAndUsable(slot))
            {
                continue;
            }

            statDefense += item.defense;
            if (slot < 3 || !item.accessory)
            {
                continue;
            }

            if (item.wingSlot > 0)
            {
                // Every pair of wings gets 100 ticks of flight here. In Terraria, flight time
                // depends on the wings worn.
                wingTimeMax = 100;
            }

            switch (item.type)
            {
                case ItemID.HermesBoots:
                    accRunSpeed = 6f;
                    break;
                case ItemID.RocketBoots:
                    rocketTimeMax = 100;
                    break;
                case ItemID.CobaltShield:
                    noKnockback = true;
                    break;
                case ItemID.BandofRegeneration:
                    lifeRegen += 1;
                    break;
            }
        }
    }

    private void UpdateBuffs()
    {
        for (int b = 0; b < MaxBuffs; b++)
        {
            int type = buffType[b];
            if (type <= 0)
            {
                continue;
            }

            if (!Main.buffNoTimeDisplay[type])
            {
                buffTime[b]--;
            }

            switch (type)
            {
                case BuffID.ObsidianSkin:
                    lavaImmune = true;
                    fireWalk = true;
                    break;
                case BuffID.Regeneration:
                    lifeRegen += 4;
                    break;
                case BuffID.Swiftness:
                    maxRunSpeed *= 1.25f;
                    accRunSpeed *= 1.25f;
                    break;
                case BuffID.Gills:
                    gills = true;
                    break;
                case BuffID.Ironskin:
                    statDefense += 8;
                    break;
                case BuffID.Spelunker:
                    findTreasure = true;
                    break;
                case BuffID.NightOwl:
                    nightVision = true;
                    break;
                case BuffID.WaterWalking:
                    waterWalk = true;
                    break;
                case BuffID.Hunter:
                    detectCreature = true;
                    break;
                case BuffID.Shine:
                case BuffID.ShadowOrb:
                case ExampleMod.Glowing:
                    Lighting.AddLight((int)(Center.X / 16f), (int)(Center.Y / 16f), 0.8f, 0.95f, 1f);
                    break;
                case BuffID.Poisoned:
                    lifeRegen -= 4;
                    break;
                case BuffID.OnFire:
                    lifeRegen -= 8;
                    break;
                case BuffID.SlimeMount:
                case BuffID.MinecartLeft:
                    if (!mount.Active)
                    {
                        buffTime[b] = 0;
                    }

                    break;
            }

            if (buffTime[b] <= 0)
            {
                DelBuff(b);
                b--;
            }
        }
    }

    private void UpdateRegen()
    {
        // The +1 is a constant base regeneration of one life per 120 ticks. Terraria's natural
        // regeneration instead builds up the longer the player goes unhit and is faster when
        // standing still.
        lifeRegenCount += lifeRegen + 1;
        while (lifeRegenCount >= 120)
        {
            lifeRegenCount -= 120;
            if (statLife < statLifeMax2)
            {
                statLife++;
            }
        }

        while (lifeRegenCount <= -120)
        {
            lifeRegenCount += 120;
            if (creativeGodMode)
            {
                continue;
            }

            statLife--;
            if (statLife <= 0)
            {
                KillMe();
                return;
            }
        }

        // Mana comes back one point every 11 ticks here, whatever the max mana. Terraria's mana
        // regeneration grows with max mana and is faster when standing still.
        if (manaRegenDelay > 0)
        {
            manaRegenDelay--;
        }
        else if (statMana < statManaMax2)
        {
            statMana++;
            manaRegenDelay = 10;
        }
    }

    private void UpdateFrames()
    {
        if (velocity.Y != 0f)
        {
            legFrame.Y = 5 * 56;
        }
        else if (velocity.X != 0f)
        {
            legFrameCounter = (legFrameCounter + 1) % 56;
            legFrame.Y = (6 + legFrameCounter / 4) * 56;
        }
        else
        {
            legFrame.Y = 0;
        }

        bodyFrame.Y = itemAnimation > 0
            ? (1 + 3 * (itemAnimationMax - itemAnimation) / Math.Max(1, itemAnimationMax)) * 56
            : legFrame.Y;
        headFrame.Y = bodyFrame.Y;
    }

    // ---- Movement -----------------------------------------------------------------------------

    private void UpdateMovement()
    {
        if (forcedGravity > 0)
        {
            forcedGravity--;
            gravDir = -1f;
        }
        else
        {
            gravDir = 1f;
        }

        wet = Collision.WetCollision(position, width, height);
        lavaWet = Collision.LavaCollision(position, width, height);
        if (wet)
        {
            gravity *= 0.5f;
            maxFallSpeed = 5f;
            maxRunSpeed *= 0.5f;
            accRunSpeed *= 0.5f;
        }

        if (onGround)
        {
            wingTime = wingTimeMax;
            rocketTime = rocketTimeMax;
        }

        HorizontalMovement();
        bool flying = JumpMovement();
        velocity.Y = MathHelper.Clamp(velocity.Y + gravity * gravDir, -maxFallSpeed, maxFallSpeed);

        // Water walkers stop on the surface instead of falling in.
        bool standingOnWater = false;
        if (waterWalk && !wet && !controlDown && velocity.Y * gravDir > 0f
            && Collision.WetCollision(position + new Vector2(0f, velocity.Y), width, height))
        {
            velocity.Y = 0f;
            standingOnWater = true;
        }

        var before = velocity;
        velocity = Collision.TileCollision(position, velocity, width, height, controlDown, controlDown, (int)gravDir);
        bool landed = before.Y * gravDir > 0f && velocity.Y == 0f || standingOnWater;
        if (before.Y * gravDir < 0f && velocity.Y == 0f)
        {
            jump = 0;
        }

        position += velocity;
        KeepInWorld();
        if (mount.Active && landed)
        {
            MowTheLawn();
        }

        int tileY = (int)(position.Y / 16f);
        if (landed && !wet && !flying)
        {
            int fall = (tileY - fallStart) * (int)gravDir;
            if (fall > SafeFall && !noFallDmg)
            {
                Hurt((fall - SafeFall) * 10, 0, knock: false);
            }
        }

        if (velocity.Y * gravDir <= 0f || wet || flying)
        {
            fallStart = tileY;
        }

        onGround = landed;
        if (onGround)
        {
            wingTime = wingTimeMax;
            rocketTime = rocketTimeMax;
        }

        UpdateLiquids();
    }

    /// <summary>Runs toward the held direction up to maxRunSpeed (accRunSpeed with running boots), and slows down otherwise.</summary>
    public void HorizontalMovement()
    {
        float cap = Math.Max(maxRunSpeed, accRunSpeed);
        if (controlLeft && !controlRight)
        {
            direction = -1;
            if (velocity.X > -maxRunSpeed)
            {
                velocity.X -= velocity.X > 0f ? runSlowdown + runAcceleration : runAcceleration;
            }
            else if (accRunSpeed > maxRunSpeed && velocity.X > -accRunSpeed)
            {
                velocity.X -= runAcceleration * 0.2f;
            }
            else if (velocity.X < -cap)
            {
                velocity.X = Math.Min(velocity.X + runSlowdown, -cap);
            }
        }
        else if (controlRight && !controlLeft)
        {
            direction = 1;
            if (velocity.X < maxRunSpeed)
            {
                velocity.X += velocity.X < 0f ? runSlowdown + runAcceleration : runAcceleration;
            }
            else if (accRunSpeed > maxRunSpeed && velocity.X < accRunSpeed)
            {
                velocity.X += runAcceleration * 0.2f;
            }
            else if (velocity.X > cap)
            {
                velocity.X = Math.Max(velocity.X - runSlowdown, cap);
            }
        }
        else if (velocity.X > runSlowdown)
        {
            velocity.X -= runSlowdown;
        }
        else if (velocity.X < -runSlowdown)
        {
            velocity.X += runSlowdown;
        }
        else
        {
            velocity.X = 0f;
        }
    }

    /// <summary>Jumping, then wings, then rocket boots while jump is held; true while wings or rockets lift.</summary>
    private bool JumpMovement()
    {
        bool flying = false;
        float speed = jumpSpeed + jumpSpeedBoost;
        if (controlJump)
        {
            if (jump > 0)
            {
                velocity.Y = -speed * gravDir;
                jump--;
            }
            else if ((onGround || wet) && releaseJump)
            {
                jump = jumpHeight;
                velocity.Y = -speed * gravDir;
            }
            else if (!onGround && wingTimeMax > 0 && wingTime > 0f)
            {
                velocity.Y = Math.Max(velocity.Y * gravDir - 0.9f, -4f) * gravDir;
                wingTime--;
                wingFrame = (wingFrame + 1) % 4;
                flying = true;
            }
            else if (!onGround && rocketTimeMax > 0 && rocketTime > 0)
            {
                velocity.Y = Math.Max(velocity.Y * gravDir - 0.7f, -3f) * gravDir;
                rocketTime--;
                flying = true;
            }
        }
        else
        {
            jump = 0;
        }

        releaseJump = !controlJump;
        return flying;
    }

    private void KeepInWorld()
    {
        float right = Main.maxTilesX * 16f - width - 16f;
        float bottom = Main.maxTilesY * 16f - height - 16f;
        if (position.X < 16f || position.X > right)
        {
            position.X = MathHelper.Clamp(position.X, 16f, right);
            velocity.X = 0f;
        }

        if (position.Y < 16f || position.Y > bottom)
        {
            position.Y = MathHelper.Clamp(position.Y, 16f, bottom);
            velocity.Y = 0f;
        }
    }

    /// <summary>Breath under water and burning in lava.</summary>
    private void UpdateLiquids()
    {
        var head = new Vector2(position.X, gravDir > 0f ? position.Y : position.Y + height - 8);
        if (wet && !gills && Collision.WetCollision(head, width, 8))
        {
            if (++breathCD >= 7)
            {
                breathCD = 0;
                breath--;
            }

            if (breath <= 0 && !creativeGodMode)
            {
                breath = 0;
                statLife -= 2;
                if (statLife <= 0)
                {
                    KillMe();
                    return;
                }
            }
        }
        else
        {
            breath = Math.Min(breathMax, breath + 3);
            breathCD = 0;
        }

        if (lavaWet && !lavaImmune)
        {
            Hurt(50, 0, knock: false);
            if (!fireWalk)
            {
                AddBuff(BuffID.OnFire, 420);
            }
        }
    }

    /// <summary>Moves the player's top-left corner to the given point.</summary>
    public void Teleport(Vector2 newPos)
    {
        position = newPos;
        velocity = Vector2.Zero;
        fallStart = (int)(position.Y / 16f);
        RemoveAllGrapplingHooks();
    }

    public void UnityTeleport(Vector2 telePos) => Teleport(telePos);

    public void RemoveAllGrapplingHooks()
    {
        for (int i = 0; i < Main.maxProjectiles; i++)
        {
            var projectile = Main.projectile[i];
            if (projectile.active && projectile.owner == whoAmI && Main.projHook[projectile.type])
            {
                projectile.Kill();
            }
        }

        Array.Fill(grappling, -1);
    }

    /// <summary>Places the player on the world's spawn point; a recall keeps life, mana and buffs.</summary>
    public void Spawn(PlayerSpawnContext context)
    {
        active = true;
        RemoveAllGrapplingHooks();
        Bottom = new Vector2(Main.spawnTileX * 16f + 8f, Main.spawnTileY * 16f);
        velocity = Vector2.Zero;
        fallStart = (int)(position.Y / 16f);
        jump = 0;
        if (context != PlayerSpawnContext.RecallFromItem)
        {
            if (dead || statLife <= 0)
            {
                statLife = statLifeMax2;
                statMana = statManaMax2;
            }

            dead = false;
            respawnTimer = 0;
            breath = breathMax;
            immune = true;
            immuneTime = 60;
            itemAnimation = itemTime = 0;
        }
    }

    // ---- Damage -------------------------------------------------------------------------------

    /// <summary>NPCs touching the player hurt it and knock it away from them.</summary>
    public void CollideWithNPCs()
    {
        var box = Hitbox;
        for (int i = 0; i < Main.maxNPCs; i++)
        {
            var npc = Main.npc[i];
            if (!npc.active || npc.friendly || npc.damage <= 0 || !box.Intersects(npc.Hitbox))
            {
                continue;
            }

            int hitDirection = npc.Center.X < Center.X ? 1 : -1;
            if (Hurt(npc.damage, hitDirection) > 0)
            {
                return;
            }
        }
    }

    /// <summary>Takes damage less half the defense; the damage taken, 0 when immune or dead.</summary>
    public int Hurt(int damage, int hitDirection, bool knock = true)
    {
        if (dead || immune || creativeGodMode)
        {
            return 0;
        }

        // Half the defense is taken off in every mode here. Terraria takes off 0.5, 0.75 or 1
        // times the defense in Normal, Expert and Master. For example, 30 damage on 10 defense
        // leaves 25, then endurance 0.1 leaves 22.
        int taken = Math.Max(1, damage - (int)statDefense / 2);
        taken = Math.Max(1, (int)(taken * (1f - endurance)));
        statLife -= taken;
        CombatText.NewText(Hitbox, CombatText.DamagedFriendly, taken.ToString());
        SoundEngine.PlaySound(SoundID.PlayerHit, (int)position.X, (int)position.Y, 1, 1f, 0f);
        immune = true;
        immuneTime = 40;
        if (knock && !noKnockback && hitDirection != 0)
        {
            velocity.X = 4.5f * hitDirection;
            velocity.Y = -3.5f * gravDir;
            jump = 0;
        }

        if (statLife <= 0)
        {
            KillMe();
        }

        return taken;
    }

    /// <summary>
    /// Nothing is dropped on death here. Terraria drops coins, and on mediumcore the items,
    /// according to the character's difficulty.
    /// </summary>
    public void KillMe()
    {
        if (dead)
        {
            return;
        }

        statLife = 0;
        dead = true;
        respawnTimer = RespawnTime;
        velocity = Vector2.Zero;
        itemAnimation = itemTime = 0;
        mount.Dismount(this);
        SoundEngine.PlaySound(SoundID.PlayerKilled, (int)position.X, (int)position.Y, 1, 1f, 0f);
    }

    // ---- Buffs --------------------------------------------------------------------------------

    public void AddBuff(int type, int timeToAdd, bool quiet = true)
    {
        if (type <= 0 || type >= BuffLoader.BuffCount)
        {
            return;
        }

        int index = FindBuffIndex(type);
        if (index >= 0)
        {
            buffTime[index] = Math.Max(buffTime[index], timeToAdd);
            return;
        }

        // With every slot taken, the new buff is simply dropped here, and no buff immunity is
        // checked. Terraria skips buffs the player is immune to and replaces a shorter buff when
        // all slots are full.
        index = Array.IndexOf(buffType, 0);
        if (index >= 0)
        {
            buffType[index] = type;
            buffTime[index] = timeToAdd;
        }
    }

    /// <summary>Removes the buff in that slot; the later ones move down.</summary>
    public void DelBuff(int b)
    {
        int type = buffType[b];
        for (int i = b; i < MaxBuffs - 1; i++)
        {
            buffType[i] = buffType[i + 1];
            buffTime[i] = buffTime[i + 1];
        }

        buffType[MaxBuffs - 1] = 0;
        buffTime[MaxBuffs - 1] = 0;
        if (mount.Active && Mount.mounts[mount.Type].buff == type)
        {
            mount.Dismount(this);
        }
    }

    public int FindBuffIndex(int type)
    {
        if (type <= 0)
        {
            return -1;
        }

        return Array.IndexOf(buffType, type);
    }

    // ---- Potions ------------------------------------------------------------------------------

    public void QuickHeal()
    {
        if (dead || potionDelay > 0 || statLife >= statLifeMax2)
        {
            return;
        }

        // The first healing potion in slot order is drunk here. Terraria instead chooses the
        // potion that wastes the least healing for the life missing.
        var potion = FindInInventory(item => item.healLife > 0 && item.potion);
        if (potion != null)
        {
            Consume(potion);
        }
    }

    public void QuickMana()
    {
        if (dead || statMana >= statManaMax2)
        {
            return;
        }

        var potion = FindInInventory(item => item.healMana > 0);
        if (potion != null)
        {
            Consume(potion);
        }
    }

    private Item FindInInventory(Func<Item, bool> match)
    {
        for (int i = 0; i < 58; i++)
        {
            if (!inventory[i].IsAir && match(inventory[i]))
            {
                return inventory[i];
            }
        }

        return null;
    }

    /// <summary>Drinks or eats the item: healing, mana, its buff; one is taken off the stack.</summary>
    private void Consume(Item item)
    {
        if (item.healLife > 0)
        {
            int healed = Math.Min(item.healLife, Math.Max(0, statLifeMax2 - statLife));
            statLife += healed;
            CombatText.NewText(Hitbox, CombatText.HealLife, healed.ToString());
            if (item.potion)
            {
                potionDelay = PotionDelayTime;
                AddBuff(BuffID.PotionSickness, potionDelay);
            }
        }

        if (item.healMana > 0)
        {
            int restored = Math.Min(item.healMana, Math.Max(0, statManaMax2 - statMana));
            statMana += restored;
            CombatText.NewText(Hitbox, CombatText.HealMana, restored.ToString());
            AddBuff(BuffID.ManaSickness, 300);
        }

        if (item.buffType > 0)
        {
            AddBuff(item.buffType, item.buffTime);
        }

        SoundEngine.PlaySound(SoundID.Item, (int)position.X, (int)position.Y, 3, 1f, 0f);
        if (--item.stack <= 0)
        {
            item.TurnToAir();
        }
    }

    // ---- Item use -----------------------------------------------------------------------------

    /// <summary>Uses the held item while the use button is down: swings, shots, placing, mining, potions, fishing.</summary>
    public void ItemCheck()
    {
        if (!PlayerLoader.PreItemCheck(this))
        {
            releaseUseItem = !controlUseItem;
            return;
        }

        var item = HeldItem;
        if (mouseInterface && whoAmI == Main.myPlayer)
        {
            controlUseItem = false;
        }

        if (itemAnimation == 0 && controlUseItem && !item.IsAir
            && (releaseUseItem || item.autoReuse || Main.SettingsEnabled_AutoReuseAllItems)
            && CanUseItem(item))
        {
            StartUse(item);
        }

        if (itemAnimation > 0)
        {
            UseFrame(item);
        }

        releaseUseItem = !controlUseItem;
    }

    private bool CanUseItem(Item item)
    {
        if (item.useStyle == ItemUseStyleID.None || item.useAnimation <= 0)
        {
            return false;
        }

        if (item.potion && potionDelay > 0 || item.useAmmo > 0 && FindAmmo(item) == null)
        {
            return false;
        }

        return item.mana <= 0 || statMana >= (int)(item.mana * manaCost);
    }

    private void StartUse(Item item)
    {
        ApplyItemAnimation(item);
        itemTime = 0;
        lastVisualizedSelectedItem = item;
        _reeled = item.fishingPole > 0 && ReelIn();
        if (Main.MouseWorld.X != Center.X)
        {
            direction = Main.MouseWorld.X < Center.X ? -1 : 1;
        }

        if (item.mountType >= 0)
        {
            if (mount.Active)
            {
                mount.Dismount(this);
            }
            else
            {
                mount.SetMount(item.mountType, this);
            }
        }
        else if (item.consumable && item.createTile < 0 && item.ammo == AmmoID.None)
        {
            Consume(item);
        }
        else if (item.buffType > 0)
        {
            AddBuff(item.buffType, item.buffTime);
        }
    }

    /// <summary>Starts the use animation of the item: its length, and the time between uses.</summary>
    public void ApplyItemAnimation(Item sItem)
    {
        // useAnimation and useTime are taken as they are here. tModLoader shortens them by the
        // player's attack speed for the item's damage class.
        itemAnimation = itemAnimationMax = Math.Max(1, sItem.useAnimation);
        itemTimeMax = Math.Max(1, sItem.useTime);
    }

    private void UseFrame(Item item)
    {
        var frame = Item.GetDrawHitbox(item.type, this);
        ItemCheck_ApplyUseStyle(HeightOffsetHitboxCenter, item, frame);
        if (itemTime == 0)
        {
            itemTime = itemTimeMax;
            UseAction(item);
        }

        ItemCheck_GetMeleeHitbox(item, frame, out bool dontAttack, out var hitbox);
        if (!dontAttack)
        {
            MeleeHitNPCs(item, hitbox);
        }

        if (itemTime > 0)
        {
            itemTime--;
        }

        itemAnimation--;
        if (itemAnimation == 0)
        {
            itemTime = 0;
        }
    }

    /// <summary>What one use does, each useTime ticks while the animation runs.</summary>
    private void UseAction(Item item)
    {
        if (item.shoot > 0 && !_reeled)
        {
            if (item.mana > 0)
            {
                int cost = (int)(item.mana * manaCost);
                if (statMana < cost)
                {
                    itemAnimation = 1;
                    return;
                }

                statMana -= cost;
                manaRegenDelay = 60;
            }

            ItemCheck_Shoot(whoAmI, item, GetWeaponDamage(item));
        }

        if (mount.Active && Mount.mounts[mount.Type].Minecart)
        {
            TryUsingDiggerCart();
        }

        int x = (int)(Main.MouseWorld.X / 16f);
        int y = (int)(Main.MouseWorld.Y / 16f);
        if (!InTileRange(x, y, item))
        {
            return;
        }

        if (item.createTile >= 0 && !IsSolid(x, y) && !Hitbox.Intersects(new Rectangle(x * 16, y * 16, 16, 16)))
        {
            if (WorldGen.PlaceTile(x, y, item.createTile) && --item.stack <= 0)
            {
                item.TurnToAir();
            }
        }
        else if (item.pick > 0 || item.axe > 0 || item.hammer > 0)
        {
            Mine(item, x, y);
        }
    }

    private bool InTileRange(int x, int y, Item item) =>
        position.X / 16f - tileRangeX - item.tileBoost <= x
        && (position.X + width) / 16f + tileRangeX + item.tileBoost - 1f >= x
        && position.Y / 16f - tileRangeY - item.tileBoost <= y
        && (position.Y + height) / 16f + tileRangeY + item.tileBoost - 2f >= y;

    private static bool IsSolid(int x, int y) => Collision.SolidCollision(new Vector2(x * 16, y * 16), 16, 16);

    /// <summary>Pickaxes break blocks, axes the non-solid tiles (doors, platforms), hammers walls; a tile breaks once its damage reaches 100.</summary>
    private void Mine(Item item, int x, int y)
    {
        if (x < 0 || y < 0 || x >= Main.maxTilesX || y >= Main.maxTilesY)
        {
            return;
        }

        var tile = Main.tile[x, y];
        if (!tile.HasTile)
        {
            if (item.hammer > 0 && tile.WallType > 0)
            {
                // One hammer use removes the wall here, where Terraria needs several hits
                // depending on hammer power.
                WorldGen.KillWall(x, y);
            }

            return;
        }

        // Every tile breaks at 100 damage here, and a pickaxe breaks any block. Terraria scales
        // the damage per tile type and needs enough pick power for harder blocks. For example,
        // pick 35 breaks a block on its third use: 35, 70, 105.
        int power = item.pick > 0 ? item.pick : IsSolid(x, y) ? 0 : item.axe;
        if (power <= 0)
        {
            return;
        }

        if (_mining != new Point(x, y))
        {
            _mining = new Point(x, y);
            _miningDamage = 0;
        }

        _miningDamage += power;
        if (_miningDamage >= 100)
        {
            WorldGen.KillTile(x, y);
            _mining = new Point(-1, -1);
        }
        else
        {
            WorldGen.KillTile(x, y, fail: true);
        }
    }

    /// <summary>Where the held item is this frame: above and behind for the start of a swing, down in front at its end; pointed at the mouse otherwise.</summary>
    public void ItemCheck_ApplyUseStyle(float mountOffset, Item sItem, Rectangle heldItemFrame)
    {
        // Only the swing style has its own motion here, and every other style points at the mouse.
        // Terraria gives thrusting, holding up and the other styles their own motion.
        if (sItem.useStyle == ItemUseStyleID.Swing)
        {
            float progress = 1f - itemAnimation / (float)Math.Max(1, itemAnimationMax);
            float angle = -1.75f + progress * 2.5f;
            itemRotation = direction > 0 ? angle : MathHelper.Pi - angle;
        }
        else
        {
            var aim = Main.MouseWorld - Center;
            itemRotation = aim == Vector2.Zero ? (direction > 0 ? 0f : MathHelper.Pi) : (float)Math.Atan2(aim.Y, aim.X);
        }

        if (gravDir < 0f)
        {
            itemRotation = -itemRotation;
        }

        itemLocation = Center + new Vector2(direction * 4f, mountOffset);
    }

    /// <summary>The box a swing hits this frame: from the grip along the blade; no attack outside a melee swing.</summary>
    private void ItemCheck_GetMeleeHitbox(Item sItem, Rectangle heldItemFrame, out bool dontAttack, out Rectangle itemRectangle)
    {
        dontAttack = itemAnimation <= 0 || sItem.noMelee || sItem.damage <= 0 || sItem.useStyle != ItemUseStyleID.Swing;
        float length = Math.Max(heldItemFrame.Width, heldItemFrame.Height) * sItem.scale;
        var reach = new Vector2((float)Math.Cos(itemRotation), (float)Math.Sin(itemRotation)) * length;
        var middle = itemLocation + reach * 0.5f;
        int w = (int)Math.Max(Math.Abs(reach.X), heldItemFrame.Width * sItem.scale * 0.5f);
        int h = (int)Math.Max(Math.Abs(reach.Y), heldItemFrame.Height * sItem.scale * 0.5f);
        itemRectangle = new Rectangle((int)(middle.X - w / 2f), (int)(middle.Y - h / 2f), w, h);
    }

    private void MeleeHitNPCs(Item item, Rectangle hitbox)
    {
        int damage = GetWeaponDamage(item);
        for (int i = 0; i < Main.maxNPCs; i++)
        {
            var npc = Main.npc[i];
            if (!npc.active || npc.friendly || npc.dontTakeDamage || npc.immune[whoAmI] > 0 || !hitbox.Intersects(npc.Hitbox))
            {
                continue;
            }

            var hit = new NPC.HitInfo
            {
                Damage = damage,
                Crit = Main.rand.Next(100) < GetWeaponCrit(item),
                Knockback = item.knockBack,
                HitDirection = direction,
                DamageType = item.DamageType
            };
            npc.StrikeNPC(hit);
            npc.immune[whoAmI] = itemAnimation;
        }
    }

    /// <summary>
    /// This returns the raw item damage. tModLoader scales it by the player's damage bonuses for
    /// the item's damage class.
    /// </summary>
    public int GetWeaponDamage(Item sItem) => sItem.damage;

    /// <summary>
    /// The flat 4 matches the player's base crit chance. Crit bonuses for the item's damage class,
    /// which tModLoader adds, are ignored here.
    /// </summary>
    public int GetWeaponCrit(Item sItem) => sItem.crit + 4;

    /// <summary>Fires the item's projectile (or its ammo's) from the player's centre toward the mouse.</summary>
    private void ItemCheck_Shoot(int i, Item sItem, int weaponDamage)
    {
        int projToShoot = sItem.shoot;
        float speed = sItem.shootSpeed;
        int damage = weaponDamage;
        float knockBack = sItem.knockBack;
        bool canShoot = true;
        int usedAmmo = 0;
        if (sItem.useAmmo > 0)
        {
            PickAmmo(sItem, ref projToShoot, ref speed, ref canShoot, ref damage, ref knockBack, ref usedAmmo, false);
        }

        if (!canShoot || projToShoot <= 0)
        {
            return;
        }

        var from = Center;
        var aim = Main.MouseWorld - from;
        if (aim == Vector2.Zero)
        {
            aim = new Vector2(direction, 0f);
        }

        direction = aim.X < 0f ? -1 : 1;
        var shot = Vector2.Normalize(aim) * speed;
        SoundEngine.PlaySound(SoundID.Item, (int)from.X, (int)from.Y, sItem.useAmmo == AmmoID.Bullet ? 11 : 5, 1f, 0f);
        int slot = Projectile.NewProjectile(null, from, shot, projToShoot, damage, knockBack, i);
        if (slot < Main.maxProjectiles && Main.projectile[slot].minion)
        {
            LimitMinions(slot);
        }
    }

    /// <summary>Keeps no more minions than maxMinions: the oldest go.</summary>
    private void LimitMinions(int newest)
    {
        var minions = new List<Projectile>();
        for (int p = 0; p < Main.maxProjectiles; p++)
        {
            if (p != newest && Main.projectile[p].active && Main.projectile[p].minion && Main.projectile[p].owner == whoAmI)
            {
                minions.Add(Main.projectile[p]);
            }
        }

        // Each minion counts as one slot here, where Terraria counts each projectile's minionSlots
        // against maxMinions. For example, with maxMinions 1 and two older minions, 2 + 1 - 1 = 2,
        // so both are killed.
        foreach (var old in minions.OrderBy(p => p.timeLeft).Take(Math.Max(0, minions.Count + 1 - maxMinions)))
        {
            old.Kill();
        }
    }

    private Item FindAmmo(Item weapon)
    {
        for (int slot = 54; slot < 58; slot++)
        {
            if (!inventory[slot].IsAir && inventory[slot].ammo == weapon.useAmmo)
            {
                return inventory[slot];
            }
        }

        for (int slot = 0; slot < 54; slot++)
        {
            if (!inventory[slot].IsAir && inventory[slot].ammo == weapon.useAmmo)
            {
                return inventory[slot];
            }
        }

        return null;
    }

    /// <summary>Picks the ammo for a weapon (ammo slots first): its projectile, and its speed, damage and knockback added to the shot; one is used up unless dontConsume.</summary>
    public void PickAmmo(Item sItem, ref int projToShoot, ref float speed, ref bool canShoot, ref int totalDamage,
        ref float KnockBack, ref int usedAmmoItemId, bool dontConsume = false)
    {
        var ammo = FindAmmo(sItem);
        if (ammo == null)
        {
            canShoot = false;
            return;
        }

        canShoot = true;
        usedAmmoItemId = ammo.type;
        if (ammo.shoot > 0)
        {
            projToShoot = ammo.shoot;
        }

        speed += ammo.shootSpeed;
        totalDamage += ammo.damage;
        KnockBack += ammo.knockBack;
        if (!dontConsume && ammo.consumable && --ammo.stack <= 0)
        {
            ammo.TurnToAir();
        }
    }

    // ---- Fishing ------------------------------------------------------------------------------

    /// <summary>Reels in this player's bobbers, taking the catch of a biting one; false when none was out.</summary>
    private bool ReelIn()
    {
        bool any = false;
        for (int i = 0; i < Main.maxProjectiles; i++)
        {
            var bobber = Main.projectile[i];
            if (!bobber.active || !bobber.bobber || bobber.owner != whoAmI)
            {
                continue;
            }

            any = true;
            if (bobber.ai[0] == 0f && bobber.ai[1] < 0f && bobber.localAI[1] != 0f)
            {
                Catch(bobber);
            }

            bobber.ai[0] = 1f;
            bobber.Kill();
        }

        return any;
    }

    /// <summary>A positive localAI[1] is the caught item's type; a negative one the type of an enemy that comes out of the water.</summary>
    private void Catch(Projectile bobber)
    {
        var bait = FindInInventory(item => item.bait > 0);
        if (bait == null)
        {
            return;
        }

        // One bait is always eaten per catch here. In Terraria, bait is used up only by chance,
        // and less often for stronger bait.
        if (--bait.stack <= 0)
        {
            bait.TurnToAir();
        }

        int what = (int)bobber.localAI[1];
        if (what > 0)
        {
            var caught = new Item();
            caught.SetDefaults(what);
            if (!GetItem(caught))
            {
                Item.NewItem(null, (int)position.X, (int)position.Y, width, height, caught.type, caught.stack);
            }
        }
        else if (Main.netMode != NetmodeID.MultiplayerClient)
        {
            NPC.NewNPC(null, (int)bobber.Center.X, (int)bobber.Bottom.Y, -what);
        }
    }

    public bool HasBait() => FindInInventory(item => item.bait > 0) != null;

    // ---- Mounts -------------------------------------------------------------------------------

    /// <summary>A minecart with a pickaxe in hand digs the tile ahead of it; true when it dug.</summary>
    public bool TryUsingDiggerCart()
    {
        if (!mount.Active || !Mount.mounts[mount.Type].Minecart || HeldItem.pick <= 0)
        {
            return false;
        }

        int x = (int)((Center.X + direction * (width / 2f + 8f)) / 16f);
        int y = (int)(Center.Y / 16f);
        if (!IsSolid(x, y))
        {
            return false;
        }

        WorldGen.KillTile(x, y);
        return true;
    }

    /// <summary>Riding over grass cuts the plants (tile 3) standing on it.</summary>
    public void MowTheLawn()
    {
        const int plantTile = 3;
        int x = (int)(Center.X / 16f);
        int y = (int)((position.Y + height - 1f) / 16f);
        if (velocity.X == 0f || x < 0 || y < 0 || x >= Main.maxTilesX || y + 1 >= Main.maxTilesY)
        {
            return;
        }

        if (Main.tile[x, y].HasTile && Main.tile[x, y].TileType == plantTile && Main.tile[x, y + 1].TileType == WorldGen.GrassTile)
        {
            WorldGen.KillTile(x, y);
        }
    }

    // ---- Inventory and coins ------------------------------------------------------------------

    public bool IsItemSlotUnlockedAndUsable(int slot) => slot < 8 || slot == 8 && Main.expertMode;

    public IEntitySource GetSource_GiftOrReward(string context = null) => new EntitySource_Gift();

    /// <summary>Drops an item on the player for it to pick up at once; the slot in Main.item.</summary>
    public int QuickSpawnItem(IEntitySource source, int item, int stack = 1)
    {
        int slot = Item.NewItem(source, (int)position.X, (int)position.Y, width, height, item, stack);
        Main.item[slot].timeSinceItemSpawned = Item.GrabDelay;
        return slot;
    }

    /// <summary>Sells the item (or stack of it) for a fifth of its value, paid in coins; false when it is worth nothing or the coins do not fit.</summary>
    public bool SellItem(Item item, int stack = -1)
    {
        if (stack < 0)
        {
            stack = item.stack;
        }

        long money = (long)item.value / 5 * stack;
        return money > 0 && AddCoins(money);
    }

    /// <summary>Worth of one coin in copper, 0 for other items.</summary>
    public static long CoinValue(int type) => type switch
    {
        ItemID.CopperCoin => 1,
        ItemID.SilverCoin => 100,
        ItemID.GoldCoin => 10_000,
        ItemID.PlatinumCoin => 1_000_000,
        _ => 0
    };

    /// <summary>Adds money to the carried coins and lays all of them out again as the fewest stacks (coin slots first); false, changing nothing, when they do not fit.</summary>
    public bool AddCoins(long copper)
    {
        long total = copper;
        var free = new List<int>();
        foreach (int slot in CoinSlotOrder())
        {
            var item = inventory[slot];
            if (item.IsAir || CoinValue(item.type) > 0 && !item.favorited)
            {
                total += item.IsAir ? 0 : CoinValue(item.type) * item.stack;
                free.Add(slot);
            }
        }

        var pieces = new List<(int Type, int Stack)>();
        foreach (int coin in new[] { ItemID.PlatinumCoin, ItemID.GoldCoin, ItemID.SilverCoin, ItemID.CopperCoin })
        {
            long count = total / CoinValue(coin);
            total %= CoinValue(coin);
            int max = ContentSamples.ItemsByType[coin].maxStack;
            for (; count > 0; count -= max)
            {
                pieces.Add((coin, (int)Math.Min(count, max)));
            }
        }

        if (pieces.Count > free.Count)
        {
            return false;
        }

        foreach (int slot in free)
        {
            inventory[slot].TurnToAir();
        }

        for (int i = 0; i < pieces.Count; i++)
        {
            inventory[free[i]].SetDefaults(pieces[i].Type);
            inventory[free[i]].stack = pieces[i].Stack;
        }

        SoundEngine.PlaySound(SoundID.Coins, (int)position.X, (int)position.Y, 1, 1f, 0f);
        return true;
    }

    private static IEnumerable<int> CoinSlotOrder() => Enumerable.Range(50, 4).Concat(Enumerable.Range(0, 50));

    private static IEnumerable<int> SlotOrder(Item item) => item.ammo > 0
        ? Enumerable.Range(54, 4).Concat(Enumerable.Range(0, 50))
        : Enumerable.Range(0, 50);

    /// <summary>Whether any of the item would fit into the inventory.</summary>
    public bool CanHold(Item item)
    {
        if (CoinValue(item.type) > 0)
        {
            return true;
        }

        return SlotOrder(item).Any(slot => inventory[slot].IsAir
            || inventory[slot].type == item.type && inventory[slot].stack < inventory[slot].maxStack);
    }

    /// <summary>Takes the item into the inventory: onto stacks of the same type, then into empty slots. What does not fit stays in the item; true when all of it was taken.</summary>
    public bool GetItem(Item newItem)
    {
        if (CoinValue(newItem.type) > 0)
        {
            if (!AddCoins(CoinValue(newItem.type) * newItem.stack))
            {
                return false;
            }

            newItem.TurnToAir();
            return true;
        }

        foreach (int slot in SlotOrder(newItem))
        {
            var held = inventory[slot];
            if (held.IsAir || held.type != newItem.type || held.stack >= held.maxStack)
            {
                continue;
            }

            int moved = Math.Min(newItem.stack, held.maxStack - held.stack);
            held.stack += moved;
            newItem.stack -= moved;
            if (newItem.stack <= 0)
            {
                newItem.TurnToAir();
                SoundEngine.PlaySound(SoundID.Grab, (int)position.X, (int)position.Y, 1, 1f, 0f);
                return true;
            }
        }

        foreach (int slot in SlotOrder(newItem))
        {
            if (!inventory[slot].IsAir)
            {
                continue;
            }

            var placed = newItem.Clone();
            placed.active = false;
            placed.velocity = Vector2.Zero;
            inventory[slot] = placed;
            newItem.TurnToAir();
            SoundEngine.PlaySound(SoundID.Grab, (int)position.X, (int)position.Y, 1, 1f, 0f);
            return true;
        }

        return false;
    }
}
