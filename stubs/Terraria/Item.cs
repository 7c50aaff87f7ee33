// Part of the host stand-in (stubs/Terraria): items, in inventories and dropped in the world.
using Microsoft.Xna.Framework;
using Terraria.DataStructures;
using Terraria.ID;
using Terraria.ModLoader;

namespace Terraria;

public partial class Item : Entity
{
    /// <summary>Ticks after dropping before a player may pick the item up.</summary>
    public const int GrabDelay = 30;
    /// <summary>Pixels around a player's hitbox within which dropped items are drawn in.</summary>
    public const int GrabRange = 42;

    public int type;
    public int stack;
    public int maxStack;
    public int value;
    public int rare;
    public int damage;
    public DamageClass DamageType = DamageClass.Default;
    public int crit;
    public float knockBack;
    public int useTime;
    public int useAnimation;
    public int useStyle;
    public bool autoReuse;
    public bool consumable;
    public bool noMelee;
    public bool channel;
    public bool sentry;
    public int shoot;
    public float shootSpeed;
    public int useAmmo;
    public int ammo;
    public int mana;
    public int buffType;
    public int buffTime;
    public int mountType = -1;
    public int pick;
    public int axe;
    public int hammer;
    public int tileBoost;
    public int createTile = -1;
    public int fishingPole;
    public int bait;
    public int healLife;
    public int healMana;
    public bool potion;
    public int defense;
    public bool accessory;
    public bool vanity;
    public bool material;
    public int headSlot = -1;
    public int bodySlot = -1;
    public int legSlot = -1;
    public int wingSlot = -1;
    public int shoeSlot = -1;
    public int shieldSlot = -1;
    public bool favorited;
    public float scale = 1f;
    public int timeSinceItemSpawned;

    public bool IsAir => type <= 0 || stack <= 0;

    /// <summary>Makes this an item of the given type with its default stats and a stack of one.</summary>
    public void SetDefaults(int Type)
    {
        bool wasActive = active;
        int slot = whoAmI;
        Vector2 where = position;
        ResetStats();
        (active, whoAmI, position) = (wasActive, slot, where);
        type = Type;
        if (Type <= 0)
        {
            type = 0;
            return;
        }

        stack = 1;
        maxStack = 1;
        width = height = 20;
        if (ContentData.Items.TryGetValue(Type, out var data))
        {
            data.Set(this);
        }
    }

    public void TurnToAir()
    {
        SetDefaults(0);
        active = false;
    }

    public Item Clone() => (Item)MemberwiseClone();

    public bool CountsAsClass(DamageClass damageClass) => DamageType.CountsAsClass(damageClass);

    /// <summary>The frame the item's sprite is drawn from (the whole sprite, which has one frame).</summary>
    public static Rectangle GetDrawHitbox(int type, Player user)
    {
        // Sizes the frame from the sample item's width and height, 20 by 20 for a type with no
        // sample, and ignores user; Terraria takes the frame from the item's texture.
        var sample = ContentSamples.ItemsByType.TryGetValue(type, out var item) ? item : null;
        return new Rectangle(0, 0, sample?.width ?? 20, sample?.height ?? 20);
    }

    /// <summary>Drops an item into the world centred on the given box; the slot in Main.item.</summary>
    public static int NewItem(IEntitySource source, int X, int Y, int Width, int Height, int Type, int Stack = 1)
    {
        int slot = -1;
        int oldest = 0;
        for (int i = 0; i < Main.maxItems; i++)
        {
            if (!Main.item[i].active)
            {
                slot = i;
                break;
            }

            if (Main.item[i].timeSinceItemSpawned > Main.item[oldest].timeSinceItemSpawned)
            {
                oldest = i;
            }
        }

        if (slot < 0)
        {
            slot = oldest;
        }

        var item = Main.item[slot] = new Item { whoAmI = slot };
        item.SetDefaults(Type);
        item.stack = Math.Max(1, Stack);
        item.position = new Vector2(X + Width / 2f - item.width / 2f, Y + Height / 2f - item.height / 2f);
        // Tosses the item up at exactly 2 and sideways at under 2, or straight up when Main.rand
        // is null; Terraria randomises both speeds. The source argument is ignored.
        item.velocity = new Vector2(((Main.rand?.NextFloat() ?? 0.5f) - 0.5f) * 4f, -2f);
        item.active = true;
        return slot;
    }

    /// <summary>One tick of a dropped item: it falls, collides, is drawn to a nearby player and picked up.</summary>
    public void UpdateItem(int i)
    {
        whoAmI = i;
        if (!active)
        {
            return;
        }

        if (IsAir)
        {
            active = false;
            return;
        }

        timeSinceItemSpawned++;
        // lavaWet is never set here, so dropped items never burn in lava as most do in Terraria.
        wet = Collision.WetCollision(position, width, height);
        float maxFall = wet ? 5f : 7f;
        velocity.Y = Math.Min(velocity.Y + (wet ? 0.05f : 0.1f), maxFall);
        velocity.X *= 0.95f;
        if (Math.Abs(velocity.X) < 0.1f)
        {
            velocity.X = 0f;
        }

        // Pull and pickup run inside each dropped item's tick, and the lowest-numbered eligible
        // player in range wins; in Terraria each player grabs items during its own update.
        if (timeSinceItemSpawned >= GrabDelay)
        {
            PullTowardPlayers();
        }

        velocity = Collision.TileCollision(position, velocity, width, height);
        position += velocity;
    }

    private void PullTowardPlayers()
    {
        for (int p = 0; p < Main.maxPlayers; p++)
        {
            var player = Main.player[p];
            if (!player.active || player.dead || !player.CanHold(this))
            {
                continue;
            }

            var reach = player.Hitbox;
            if (reach.Intersects(Hitbox))
            {
                player.GetItem(this);
                if (IsAir)
                {
                    active = false;
                    return;
                }

                continue;
            }

            reach.Inflate(GrabRange, GrabRange);
            if (reach.Intersects(Hitbox))
            {
                var toward = player.Center - Center;
                velocity = toward.LengthSquared() > 0f ? Vector2.Normalize(toward) * 4f : Vector2.Zero;
                return;
            }
        }
    }

    private void ResetStats()
    {
        type = 0;
        stack = 0;
        maxStack = 0;
        value = 0;
        rare = 0;
        damage = 0;
        DamageType = DamageClass.Default;
        crit = 0;
        knockBack = 0f;
        useTime = 0;
        useAnimation = 0;
        useStyle = 0;
        autoReuse = false;
        consumable = false;
        noMelee = false;
        channel = false;
        sentry = false;
        shoot = 0;
        shootSpeed = 0f;
        useAmmo = 0;
        ammo = 0;
        mana = 0;
        buffType = 0;
        buffTime = 0;
        mountType = -1;
        pick = 0;
        axe = 0;
        hammer = 0;
        tileBoost = 0;
        createTile = -1;
        fishingPole = 0;
        bait = 0;
        healLife = 0;
        healMana = 0;
        potion = false;
        defense = 0;
        accessory = false;
        vanity = false;
        material = false;
        headSlot = -1;
        bodySlot = -1;
        legSlot = -1;
        wingSlot = -1;
        shoeSlot = -1;
        shieldSlot = -1;
        favorited = false;
        scale = 1f;
        timeSinceItemSpawned = 0;
        velocity = Vector2.Zero;
        width = 0;
        height = 0;
        direction = 1;
        wet = false;
        lavaWet = false;
    }
}
