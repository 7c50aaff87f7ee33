/*
 * Runs game update code on throw-away copies and returns what it produced: projectile flight
 * paths, NPC paths and velocities, the projectiles a weapon spawns, and melee hitboxes for each
 * swing frame. Every public run follows the same order: it refuses if Active is set, saves the
 * player where it touches one, and calls Enter to swap Main.projectile and Main.rand for private
 * ones. It then steps the simulation, and a finally block calls Exit and restores the player, so
 * state is put back even when game code throws. A throw adds the projectile, NPC or item type to a
 * failed set, and later checks reject it. The player snapshot and the projectile and NPC mirrors
 * are static and shared, so runs cannot nest; the Active check makes a nested call return -1 or
 * null.
 */
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.Xna.Framework;
using Terraria;
using Terraria.ModLoader;
using Terraria.Utilities;

namespace TerraSharp.Simulation;

public static class Sandbox
{
    /// <summary>
    /// Covers both visibilities, so the lookups below find members whatever their access.
    /// </summary>
    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Binds the protected object.MemberwiseClone to a delegate so any object can be shallow-copied
    /// from outside its class.
    /// </summary>
    private static readonly Func<object, object?> Clone = (Func<object, object?>)
        typeof(object).GetMethod("MemberwiseClone", AnyInstance)!.CreateDelegate(typeof(Func<object, object?>));

    /// <summary>
    /// Walks the type and each base up to but excluding object, because DeclaredOnly on one type
    /// would miss base fields, including private ones.
    /// </summary>
    private static IEnumerable<FieldInfo> InstanceFields(Type type)
    {
        Type? current = type;
        while (current is not null && current != typeof(object))
        {
            foreach (FieldInfo field in current.GetFields(BindingFlags.DeclaredOnly | AnyInstance))
            {
                yield return field;
            }

            current = current.BaseType;
        }
    }

    /// <summary>
    /// Emits a method that copies every instance field from the second argument into the first
    /// without allocating; reference fields such as arrays are copied as references, so both
    /// objects then share them. The last constructor argument skips visibility checks so private
    /// fields can be written.
    /// </summary>
    private static Action<T, T> BuildFieldCopier<T>()
    {
        DynamicMethod method = new("Copy" + typeof(T).Name, null, [typeof(T), typeof(T)], typeof(Sandbox).Module, true);
        ILGenerator il = method.GetILGenerator();
        foreach (FieldInfo field in InstanceFields(typeof(T)))
        {
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Stfld, field);
        }

        il.Emit(OpCodes.Ret);
        return (Action<T, T>)method.CreateDelegate(typeof(Action<T, T>));
    }

    /// <summary>
    /// aiStyle values counted as held no matter where the owner's heldProj points.
    /// </summary>
    private static readonly HashSet<int> HeldStyles =
    [
        7,
        13,
        15,
        20,
        26,
        62,
        66,
        67,
        75,
        99,
        140,
        142,
        165,
        190,
        191,
    ];

    public static bool Stabs(Projectile projectile)
        => projectile.aiStyle is 19 or 161;

    /// <summary>
    /// The uint cast makes a negative owner fail the range check along with one past the player
    /// count.
    /// </summary>
    public static bool Held(Projectile projectile)
        => Stabs(projectile)
            || HeldStyles.Contains(projectile.aiStyle)
            || (uint)projectile.owner < Main.maxPlayers && Main.player[projectile.owner].heldProj == projectile.whoAmI;

    /// <summary>
    /// Nothing here removes entries, so a type that failed once is skipped from then on.
    /// </summary>
    private static readonly HashSet<int> FailedTypes = [];

    public static bool CanFly(Projectile projectile)
        => !projectile.minion
            && !projectile.sentry
            && !projectile.bobber
            && !FailedTypes.Contains(projectile.type)
            && (Stabs(projectile) || !Held(projectile));

    /// <summary>
    /// Filled by both DryRun and Swing when game code throws for an item.
    /// </summary>
    private static readonly HashSet<int> FailedWeapons = [];

    public static bool CanDryRun(Item item)
        => item.shoot > 0
            && item.damage > 0
            && !item.CountsAsClass(DamageClass.Summon)
            && !item.sentry
            && !item.channel
            && !FailedWeapons.Contains(item.type);

    /// <summary>Set the instant every projectile-producing write went through this gate.</summary>
    public static bool Active { get; private set; }

    /// <summary>True only while <see cref="DryRun"/> simulates the cast; the cast's own spawns are its output, not noise.</summary>
    public static bool DryRunning { get; private set; }

    /// <summary>
    /// Fixed-seed generator used in place of Main.rand during runs, so simulated code does not
    /// advance the real sequence; it keeps its state between runs, so repeated runs need not draw
    /// the same numbers.
    /// </summary>
    private static readonly UnifiedRandom Random = new(12345);
    /// <summary>
    /// Private Player methods are bound once; a name or signature mismatch fails at type
    /// initialization.
    /// </summary>
    private static readonly Action<Player, int, Item, int> Shoot = (Action<Player, int, Item, int>)
        typeof(Player).GetMethod("ItemCheck_Shoot", AnyInstance)!.CreateDelegate(typeof(Action<Player, int, Item, int>));
    /// <summary>
    /// The explicit Item parameter list picks the overload that takes only the item.
    /// </summary>
    private static readonly Action<Player, Item> ApplyItemAnimation = (Action<Player, Item>)
        typeof(Player).GetMethod("ApplyItemAnimation", AnyInstance, null, [typeof(Item)], null)!
            .CreateDelegate(typeof(Action<Player, Item>));

    private static readonly Action<Player, Player> CopyPlayer = BuildFieldCopier<Player>();
    /// <summary>
    /// A single shared buffer, so only one saved player exists at a time.
    /// </summary>
    private static Player? _savedPlayer;

    /// <summary>Captures the given player's state so that the run can be undone.</summary>
    private static void SavePlayer(Player player)
    {
        // The first call clones only to get an instance of the right runtime type; the field copy
        // then overwrites it on every save.
        _savedPlayer ??= (Player)Clone(player)!;
        CopyPlayer(_savedPlayer, player);
    }

    /// <summary>
    /// Reference fields point at the same objects as at save time, so only the field values
    /// themselves are put back.
    /// </summary>
    private static void RestorePlayer(Player player) => CopyPlayer(player, _savedPlayer!);

    private static Projectile[] _projectiles = [];
    private static Projectile[] _realProjectiles = [];
    private static UnifiedRandom? _realRandom;

    private static void Enter()
    {
        // Rebuilt only when the game's array length changes, so the mirror entries are reused
        // across runs.
        if (_projectiles.Length != Main.projectile.Length)
        {
            _projectiles = new Projectile[Main.projectile.Length];
            for (int i = 0; i < _projectiles.Length; i++)
            {
                _projectiles[i] = new();
            }
        }

        (_realProjectiles, _realRandom) = (Main.projectile, Main.rand);
        (Main.projectile, Main.rand) = (_projectiles, Random);
        // Set after the swap, so Active being true means Main.projectile and Main.rand point at
        // the sandbox.
        Active = true;
    }

    private static void Exit()
    {
        Active = false;
        (Main.projectile, Main.rand) = (_realProjectiles, _realRandom);

        // Deactivates whatever the run left alive, so the next run starts with every mirror slot
        // inactive; other fields of those entries keep their old values.
        foreach (Projectile stray in _projectiles)
        {
            if (stray.active)
            {
                stray.active = false;
            }
        }
    }

    public static int Fly(Shot shot, int ticks, Vector2[] path, Func<int, bool>? stop = null)
        => Fly(shot.Projectile, shot.Slot, ticks, path, shot.Animation, stop);

    private static void Animate(Player player, Projectile stab, int animation)
    {
        // For example, an animation of 30 with ai[0] of 12 leaves 18 frames, and an ai[0] of 40
        // leaves 0.
        player.itemAnimationMax = animation;
        player.itemAnimation = Math.Max(0, animation - (int)stab.ai[0]);
    }

    /// <param name="animation">The swing's total frames for a stab; the decay the live player is at gets recomputed every frame.</param>
    public static int Fly(Projectile copy, int slot, int ticks, Vector2[] path,
        int animation = 0, Func<int, bool>? stop = null)
    {
        // A nested call would swap the shared mirror a second time and overwrite the saved real
        // array, so it returns -1 instead.
        if (Active)
        {
            return -1;
        }

        // The owner is driven only for stabs with a positive animation and an owner index in
        // range; other projectiles fly without touching any player.
        Player? player = animation > 0 && Stabs(copy) && copy.owner is >= 0 and < Main.maxPlayers
            ? Main.player[copy.owner]
            : null;
        if (player is not null)
        {
            SavePlayer(player);
        }

        Enter();
        // The copy sits in its own slot so code that indexes Main.projectile by slot finds it.
        Projectile real = _projectiles[slot];
        _projectiles[slot] = copy;
        try
        {
            int count = 0;
            // path[0] is the start point, so the result counts the start plus each surviving tick;
            // a projectile that dies on its first update returns 1.
            path[count++] = copy.Center;

            // Ends after ticks updates or when path is full: 600 ticks with a 601-point buffer
            // fill it exactly.
            for (int tick = 0; tick < ticks && count < path.Length; tick++)
            {
                if (player is not null)
                {
                    Animate(player, copy, animation);
                }

                copy.Update(slot);
                // A copy that deactivates is not recorded, so its last point is the one before it
                // died.
                if (!copy.active)
                {
                    break;
                }

                path[count++] = copy.Center;
                // stop receives the index of the point just written; that point stays in the
                // count.
                if (stop?.Invoke(count - 1) == true)
                {
                    break;
                }
            }

            return count;
        }
        catch (Exception)
        {
            // CanFly rejects the type from now on, and -1 tells the caller nothing usable was
            // traced.
            FailedTypes.Add(copy.type);
            return -1;
        }
        finally
        {
            // Put back before Exit; otherwise the caller's copy would stay in the mirror and
            // Exit's sweep would deactivate it.
            _projectiles[slot] = real;
            Exit();
            if (player is not null)
            {
                RestorePlayer(player);
            }
        }
    }

    /// <summary>
    /// Step calls only VanillaAI, so NPCs with a ModNPC are excluded.
    /// </summary>
    public static bool CanMove(NPC npc)
        => npc.active && npc.ModNPC is null && !FailedNpcTypes.Contains(npc.type);

    /// <summary>The live list where the code reads it, followed by the mirror that carries the copies.</summary>
    private static NPC[] _realNpcs = [];
    /// <summary>
    /// Each slot's owned arrays are reused by NpcCopier.Copy, so a refresh allocates nothing once
    /// the sizes match.
    /// </summary>
    private static NPC[] _npcs = [];
    private static Array[][] _npcArrays = [];

    private static readonly Action<NPC> UpdateGravity = (Action<NPC>)
        typeof(NPC).GetMethod("UpdateNPC_UpdateGravity", AnyInstance)!.CreateDelegate(typeof(Action<NPC>));
    private static readonly Action<NPC> UpdateCollision = (Action<NPC>)
        typeof(NPC).GetMethod("UpdateCollision", AnyInstance)!.CreateDelegate(typeof(Action<NPC>));

    private static readonly Action<NPC> RunAI = (Action<NPC>)
        typeof(NPC).GetMethod("VanillaAI", AnyInstance, null, Type.EmptyTypes, null)!
            .CreateDelegate(typeof(Action<NPC>));

    private static readonly HashSet<int> FailedNpcTypes = [];
    private static readonly EntityCopier<NPC> NpcCopier = new();
    /// <summary>
    /// The tick of the last full refresh; -1 forces the next call to copy every slot.
    /// </summary>
    private static int _npcSnapshotTick = -1;

    private static void CopyNpc(int slot)
    {
        // An active NPC is copied with its arrays into the slot's own arrays; an inactive one only
        // gets active cleared and its index, and its other fields keep stale values.
        NPC real = _realNpcs[slot];
        NPC copy = _npcs[slot];
        if (real.active)
        {
            NpcCopier.Copy(copy, real, _npcArrays[slot]);
        }
        else
        {
            copy.active = false;
            copy.whoAmI = slot;
        }
    }

    /// <summary>The copies track the true list for as long as the list itself stays put.</summary>
    private static void EnterNpcs(int slot)
    {
        _realNpcs = Main.npc;
        // A length change reallocates every mirror and forces a full snapshot below.
        if (_npcs.Length != _realNpcs.Length)
        {
            _npcs = new NPC[_realNpcs.Length];
            _npcArrays = new Array[_realNpcs.Length][];
            for (int i = 0; i < _npcs.Length; i++)
            {
                (_npcs[i], _npcArrays[i]) = (new(), new Array[NpcCopier.ArrayCount]);
            }

            _npcSnapshotTick = -1;
        }

        // Only the first call in a tick copies all slots; later calls refresh just the requested
        // slot, and every Move recopies its own slot when it finishes.
        if (_npcSnapshotTick != Core.Clock.Tick)
        {
            _npcSnapshotTick = Core.Clock.Tick;
            for (int i = 0; i < _npcs.Length; i++)
            {
                CopyNpc(i);
            }
        }
        else
        {
            CopyNpc(slot);
        }

        // Swapped in last, so AI code that reads other NPCs through Main.npc sees the copies.
        Main.npc = _npcs;
    }

    /// <summary>One tick's AI and physics in the same order NPC.UpdateNPC runs them, minus everything the NPC does to the world.</summary>
    private static void Step(NPC npc)
    {
        UpdateGravity(npc);
        RunAI(npc);

        if (!npc.noGravity)
        {
            // Fall speed grows by gravity and is capped: 9.8 plus 0.3 with a cap of 10 gives 10.
            npc.velocity.Y = Math.Min(npc.velocity.Y + npc.gravity, npc.maxFallSpeed);
        }

        for (int i = 0; i < npc.immune.Length; i++)
        {
            if (npc.immune[i] > 0)
            {
                npc.immune[i]--;
            }
        }

        if (Math.Abs(npc.velocity.X) < 0.005f)
        {
            npc.velocity.X = 0f;
        }

        // NPCs that ignore tiles move straight by their velocity after oldPosition is recorded;
        // all others go through the game's tile collision.
        if (npc.noTileCollide)
        {
            npc.oldPosition = npc.position;
            npc.position += npc.velocity;
        }
        else
        {
            UpdateCollision(npc);
        }

        // Cleared at the end of every step, so a hit flag lasts one tick.
        npc.justHit = false;
    }

    public static int Move(NPC npc, int ticks, Vector2[] path, Vector2[] velocities,
        Action<NPC, int>? afterTick = null)
    {
        if (Active || !CanMove(npc))
        {
            return -1;
        }

        int slot = npc.whoAmI;
        // NPCs are mirrored before Enter, and Main.npc is swapped last inside it, so a throw while
        // copying leaves the live arrays in place.
        EnterNpcs(slot);
        Enter();
        try
        {
            NPC copy = _npcs[slot];
            // Points are top-left positions, unlike Fly's centers, each paired with that tick's
            // velocity; index 0 is the starting state.
            int count = 0;
            (path[count], velocities[count]) = (copy.position, copy.velocity);
            count++;
            for (int tick = 0; tick < ticks && count < path.Length; tick++)
            {
                Step(copy);
                if (!copy.active)
                {
                    break;
                }

                (path[count], velocities[count]) = (copy.position, copy.velocity);
                count++;
                // afterTick gets the tick number counted from 1 and may read or change the copy
                // before the next step.
                afterTick?.Invoke(copy, tick + 1);
            }

            return count;
        }
        catch (Exception)
        {
            FailedNpcTypes.Add(npc.type);
            return -1;
        }
        finally
        {
            Exit();
            // The slot is recopied from the live list, so a later Move in the same tick starts
            // this NPC from its live state rather than from where this run ended.
            Main.npc = _realNpcs;
            CopyNpc(slot);
        }
    }

    /// <summary>Fired on a copy and thrown away: best-effort and muzzle-ahead, never a solution. It moves the mouse and restores it, so entities able to retarget the player against the mouse should not be live.</summary>
    public static List<Shot>? DryRun(Player player, Item item, Vector2 aimWorld)
    {
        if (Active || !CanDryRun(item))
        {
            return null;
        }

        // The player and mouse are saved before Enter and restored in finally after Exit.
        SavePlayer(player);
        (int, int) mouse = Core.GameMouse.Save();
        List<Shot>? shots = [];
        Enter();
        // Set after Enter and cleared before Exit, so it is true exactly while the cast runs in
        // the mirror.
        DryRunning = true;
        try
        {
            Core.GameMouse.PointAt(aimWorld);
            ApplyItemAnimation(player, item);
            int duration = player.itemAnimationMax;
            // Exit left every mirror slot inactive, so each slot active after this call was
            // spawned by the cast.
            Shoot(player, player.whoAmI, item, player.GetWeaponDamage(item));

            // Marks slots already turned into Shots, so projectiles spawned during the stab frames
            // are added only once.
            bool[] copied = new bool[_projectiles.Length];
            List<Projectile> stabs = [];
            for (int i = 0; i < _projectiles.Length; i++)
            {
                Projectile projectile = _projectiles[i];
                if (projectile.active && CanFly(projectile))
                {
                    copied[i] = true;
                    bool stabbing = Stabs(projectile);
                    // Duplicate gives the caller its own object and arrays, because the mirror
                    // entries are reused by later runs.
                    shots.Add(new(ProjectileCopier.Duplicate(projectile), i, stabbing ? duration : 0));
                    if (stabbing)
                    {
                        // The mirror's own stab objects, not the duplicates, are stepped below so
                        // that anything they spawn lands in the mirror.
                        stabs.Add(projectile);
                    }
                }
            }

            // Stabs run for the swing length clamped to 16 through 60 frames: 10 gives 16, 25
            // gives 25 and 90 gives 60; the loop also ends once no stab is active.
            int frames = Math.Min(60, Math.Max(16, duration));
            for (int frame = 0; frame < frames && stabs.Any(x => x.active); frame++)
            {
                foreach (Projectile stab in stabs.Where(x => x.active))
                {
                    Animate(player, stab, duration);
                    stab.Update(stab.whoAmI);
                }

                for (int i = 0; i < _projectiles.Length; i++)
                {
                    // Only new free-flying slots become Shots, with no animation; stabs spawned
                    // mid-swing are not added.
                    if (!copied[i] && _projectiles[i].active && CanFly(_projectiles[i]) && !Stabs(_projectiles[i]))
                    {
                        copied[i] = true;
                        shots.Add(new(ProjectileCopier.Duplicate(_projectiles[i]), i, 0));
                    }
                }
            }
        }
        catch (Exception)
        {
            FailedWeapons.Add(item.type);
            shots = null;
        }
        finally
        {
            DryRunning = false;
            Exit();
            RestorePlayer(player);
            Core.GameMouse.Restore(mouse);
        }

        // An empty result is reported as null, the same as a failure.
        return shots is { Count: > 0 } ? shots : null;
    }

    /// <summary>Forward simulation of the player's own movement through the real collision code: PreUpdate's slope, running and fall rules without its items, buffs, mounts and frame decrements.</summary>
    private static void PredictPlayer(Player player, Vector2[] path, int length)
    {
        // Edits the live player; Swing's RestorePlayer undoes it before each pass.
        player.itemAnimation = 1;
        path[0] = player.position;

        for (int i = 1; i < length; i++)
        {
            player.HorizontalMovement();

            // gravDir sets the sign, so under reversed gravity velocity falls toward
            // -maxFallSpeed.
            if (!player.controlJump && player.grappling[0] < 0 && !player.mount.Active)
            {
                player.velocity.Y = player.gravDir > 0f
                    ? Math.Min(player.velocity.Y + player.gravity, player.maxFallSpeed)
                    : Math.Max(player.velocity.Y - player.gravity, -player.maxFallSpeed);
            }

            // Velocity is clipped by tile collision first and then added, with controlDown passed
            // as the fall-through flag.
            player.velocity = Collision.TileCollision(player.position, player.velocity,
                player.width, player.height, player.controlDown, false, (int)player.gravDir);
            player.position += player.velocity;
            path[i] = player.position;
        }
    }

    private delegate void MeleeHitbox(Player player, Item item, Rectangle heldItemFrame, out bool dontAttack, out Rectangle itemRectangle);

    /// <summary>Exact for a stationary target and, with predicted movement, for one moving in world space; live tiles.</summary>
    private static readonly MeleeHitbox GetMeleeHitbox = (MeleeHitbox)
        typeof(Player).GetMethod("ItemCheck_GetMeleeHitbox", AnyInstance)!.CreateDelegate(typeof(MeleeHitbox));

    public static int Swing(Player player, Item item, bool predictMovement,
        Vector2[] playerPath, int pathLength, Rectangle[] forward, Rectangle[] backward)
    {
        if (Active || FailedWeapons.Contains(item.type))
        {
            return -1;
        }

        SavePlayer(player);
        // Facing is read before any change so that the backward pass can mirror it.
        int facing = player.direction;
        int count = 0;
        Enter();

        try
        {
            if (predictMovement)
            {
                // The path is traced once and shared by both passes; without prediction every
                // entry is the current position.
                PredictPlayer(player, playerPath, pathLength);
            }
            else
            {
                for (int i = 0; i < pathLength; i++)
                {
                    playerPath[i] = player.position;
                }
            }

            for (int pass = 0; pass < 2; pass++)
            {
                // A null array skips its pass.
                Rectangle[]? hitboxes = pass == 0 ? forward : backward;
                int direction = pass == 0 ? facing : -facing;
                if (hitboxes is null)
                {
                    continue;
                }

                // Each pass starts from the saved state, which undoes both the movement trace and
                // the previous pass.
                RestorePlayer(player);
                player.direction = direction;
                player.lastVisualizedSelectedItem = item;
                ApplyItemAnimation(player, item);
                int range = player.itemAnimationMax;

                count = 0;
                // Frames stop at the shortest of swing length, path length and output length: a
                // range of 20, a path of 30 and an output of 16 give 16 frames.
                for (; count < Math.Min(range, Math.Min(pathLength, hitboxes.Length)); count++)
                {
                    player.itemAnimation = range - count;
                    player.position = playerPath[count];
                    Rectangle frame = Item.GetDrawHitbox(item.type, player);
                    player.ItemCheck_ApplyUseStyle(player.HeightOffsetHitboxCenter, item, frame);

                    GetMeleeHitbox(player, item, frame, out bool dontAttack, out Rectangle hitbox);
                    // Frames where the game reports no attack are stored as Rectangle.Empty.
                    hitboxes[count] = dontAttack ? Rectangle.Empty : hitbox;
                }
            }
        }
        catch (Exception)
        {
            FailedWeapons.Add(item.type);
            count = -1;
        }
        finally
        {
            Exit();
            RestorePlayer(player);
        }

        // The count comes from the last pass that ran; if both arrays were null, it stays 0.
        return count;
    }

    private static readonly EntityCopier<Projectile> ProjectileCopier = new();
    private static readonly Vector2[] ProfilePoints = new Vector2[601];

    /// <summary>Understands no collision or life, so the probe is taken where the projectile has none to lose.</summary>
    public static bool Profile(int type, FlightModel model)
    {
        if (FailedTypes.Contains(type) || Main.gameMenu || Active)
        {
            return false;
        }

        Projectile probe = new();
        probe.SetDefaults(type);
        if (!CanFly(probe) || Stabs(probe))
        {
            return false;
        }

        // The probe uses the last slot and the local player as owner, and flies with tiles off and
        // zero damage at 8 units per tick to the right.
        int slot = Main.maxProjectiles - 1;
        probe.owner = Main.myPlayer;
        probe.whoAmI = slot;
        probe.tileCollide = false;
        probe.damage = 0;
        probe.Center = Main.LocalPlayer.Center;
        probe.velocity = new(8f, 0f);
        probe.active = true;

        int points = Fly(probe, slot, 600, ProfilePoints);
        // Fewer than 9 points means fewer than 8 steps; a probe that flew and then died that soon
        // is marked failed, while a -1 from a throw was already marked by Fly.
        if (points < 9)
        {
            if (points >= 0)
            {
                FailedTypes.Add(type);
            }

            return false;
        }

        List<Vector2> offsets = new(points);
        // Per-tick displacements, so 9 points give 8 offsets.
        for (int i = 1; i < points; i++)
        {
            offsets.Add(ProfilePoints[i] - ProfilePoints[i - 1]);
        }

        // A probe that died early passes points minus 1 as its life; a full 601-point trace gives
        // 600, which fails the test and passes 0.
        int life = points - 1 < 600 ? points - 1 : 0;
        if (!Ballistics.Apply(model, offsets, life, 8f))
        {
            return false;
        }

        model.Sandboxed = true;
        return true;
    }

    /// <summary>A live projectile traced once per tick; forced frames and replays of a type it did not trace are declined.</summary>
    private sealed class CachedPath
    {
        /// <summary>
        /// Type and starting tick of the trace and the number of points stored; Points holds 180
        /// ticks plus the start.
        /// </summary>
        public int Type;
        public int At;
        public int Count;
        public readonly Vector2[] Points = new Vector2[180 + 1];
        /// <summary>
        /// Reused by every retrace of the slot, so tracing does not allocate once the array sizes
        /// settle.
        /// </summary>
        public readonly Projectile Scratch = new();
        public readonly Array?[] Arrays = new Array?[ProjectileCopier.ArrayCount];
    }

    private static readonly Dictionary<int, CachedPath> Live = [];
    private static int _budget;

    /// <summary>
    /// Allows four fresh traces per tick across all slots.
    /// </summary>
    public static void NewTick() => _budget = 4;

    /// <summary>Real flight state for a track that has none: the projectile traced once per tick from its current state, a frame's targets walked along that path and measured only where the trace ran past them. -1 when it cannot fly, its own shoot hook has to place it.</summary>
    public static int LivePath(Projectile projectile, int slot, int tick, out Vector2[] path, out int from)
    {
        path = [];
        from = 0;
        if (!CanFly(projectile))
        {
            return -1;
        }

        Live.TryGetValue(slot, out CachedPath? cached);
        // A trace is stale when missing, of another type, more than 10 ticks old, or started after
        // the requested tick.
        bool stale = cached is null
            || cached.Type != projectile.type
            || tick - cached.At > 10
            || tick < cached.At;
        // The post-decrement lets the values 4, 3, 2 and 1 pass and 0 fail, so four traces per
        // tick.
        if (stale && _budget-- > 0)
        {
            cached ??= Live[slot] = new();
            ProjectileCopier.Copy(cached.Scratch, projectile, cached.Arrays);
            // Traces the remaining lifetime, at least 1 tick and at most 180, which is the
            // buffer's capacity.
            int count = Fly(cached.Scratch, slot, Math.Min(180, Math.Max(1, projectile.timeLeft)), cached.Points);
            if (count < 0)
            {
                return -1;
            }

            (cached.Type, cached.At, cached.Count) = (projectile.type, tick, count);
        }
        else if (stale && cached is null || cached?.Type != projectile.type)
        {
            return -1;
        }

        path = cached!.Points;
        // Offset into the trace: cached at tick 100 and asked at 104 gives 4, clamped to the last
        // stored point.
        from = Math.Clamp(tick - cached.At, 0, cached.Count - 1);
        return cached.Count;
    }

    /// <summary>The type the delegate is bound to must name the actual class or the constraint fails at runtime.</summary>
    private sealed class EntityCopier<T> where T : class
    {
        private readonly Func<T, Array>[] _get;
        private readonly Action<T, Array>[] _set;
        /// <summary>
        /// The plain field copy leaves array references shared; Copy then replaces them.
        /// </summary>
        private readonly Action<T, T> _copy = BuildFieldCopier<T>();

        public int ArrayCount => _get.Length;

        public EntityCopier()
        {
            // Only fields whose declared type is an array get copies of their own; other
            // references stay shared.
            FieldInfo[] arrays = InstanceFields(typeof(T)).Where(f => f.FieldType.IsArray).ToArray();
            _get = arrays.Select(Getter).ToArray();
            _set = arrays.Select(Setter).ToArray();
        }

        private static Func<T, Array> Getter(FieldInfo field)
        {
            DynamicMethod method = new("Get" + field.Name, typeof(Array), [typeof(T)], typeof(Sandbox).Module, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ret);
            return (Func<T, Array>)method.CreateDelegate(typeof(Func<T, Array>));
        }

        private static Action<T, Array> Setter(FieldInfo field)
        {
            DynamicMethod method = new("Set" + field.Name, null, [typeof(T), typeof(Array)], typeof(Sandbox).Module, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            // The cast makes the stored value match the field's exact array type; an array of any
            // other type throws.
            il.Emit(OpCodes.Castclass, field.FieldType);
            il.Emit(OpCodes.Stfld, field);
            il.Emit(OpCodes.Ret);
            return (Action<T, Array>)method.CreateDelegate(typeof(Action<T, Array>));
        }

        /// <summary>Shallow copy with every array replaced by one of its own.</summary>
        public T Duplicate(T source)
        {
            // Clone copies the array references, and each non-null array is then swapped for a
            // clone; arrays of references are still shallow.
            T copy = (T)Clone(source)!;
            for (int i = 0; i < _get.Length; i++)
            {
                Array? array = _get[i](source);
                if (array is not null)
                {
                    _set[i](copy, (Array)array.Clone());
                }
            }

            return copy;
        }

        /// <summary>Into existing instances, reusing the owned arrays: the scratch tracing copies run hundreds of ticks and may not allocate.</summary>
        public void Copy(T target, T source, Array?[] owned)
        {
            _copy(target, source);
            for (int i = 0; i < _get.Length; i++)
            {
                Array? array = _get[i](source);
                if (array is null)
                {
                    // A null source array leaves the target field null, as the field copy set it.
                    continue;
                }

                Array? copy = owned[i];
                // An owned array is reused only if its length and runtime type match the source;
                // otherwise a fresh clone replaces it and is kept for next time.
                if (copy is null || copy.Length != array.Length || copy.GetType() != array.GetType())
                {
                    copy = owned[i]
                        = (Array)array.Clone();
                }
                else
                {
                    Array.Copy(array, copy, array.Length);
                }

                // Needed because the field copy above pointed the target at the source's array.
                _set[i](target, copy);
            }
        }
    }

    /// <summary>
    /// Slot is the mirror index the projectile spawned in; Animation is the swing length for stabs
    /// and 0 otherwise.
    /// </summary>
    public sealed record Shot(Projectile Projectile, int Slot, int Animation);
}
