// Part of the host stand-in (stubs/Terraria): mounts (a slime to ride and a minecart).
using Terraria.ID;

namespace Terraria;

public class Mount
{
    public class MountData
    {
        public int buff;
        public int extraBuff;
        public int standingFrameStart;
        public int totalFrames = 4;
        public float runSpeed = 3f;
        public float jumpSpeedBoost;
        public bool Minecart;
    }

    public static MountData[] mounts = MakeMounts();

    private MountData _data;
    private int _type = -1;
    private int _frame;

    public bool Active => _type >= 0;

    public int Type => _type;

    public void SetMount(int m, Player mountedPlayer)
    {
        // Terraria returns early for a type out of range or one already being ridden. Here any m
        // is taken, and a mounts entry that MakeMounts left unset is null, so the frame read below
        // throws.
        _type = m;
        _data = mounts[m];
        _frame = _data.standingFrameStart;
        mountedPlayer.AddBuff(_data.buff, 3600);
    }

    public void Dismount(Player mountedPlayer)
    {
        if (!Active)
        {
            return;
        }

        int index = mountedPlayer.FindBuffIndex(_data.buff);
        _type = -1;
        if (index >= 0)
        {
            mountedPlayer.DelBuff(index);
        }
    }

    /// <summary>Mount effects on the rider: its run speed and jump, and the walking frame.</summary>
    public void UpdateEffects(Player mountedPlayer)
    {
        if (!Active)
        {
            return;
        }

        mountedPlayer.maxRunSpeed = Math.Max(mountedPlayer.maxRunSpeed, _data.runSpeed);
        mountedPlayer.accRunSpeed = Math.Max(mountedPlayer.accRunSpeed, _data.runSpeed);
        mountedPlayer.jumpSpeedBoost += _data.jumpSpeedBoost;
        _frame = mountedPlayer.velocity.X == 0f
            ? _data.standingFrameStart
            : (_frame + 1) % _data.totalFrames;
    }

    private static MountData[] MakeMounts()
    {
        var data = new MountData[MountID.Count];
        data[MountID.Slime] = new MountData { buff = BuffID.SlimeMount, runSpeed = 4f, jumpSpeedBoost = 3f, standingFrameStart = 0 };
        data[MountID.Minecart] = new MountData { buff = BuffID.MinecartLeft, runSpeed = 10f, Minecart = true, totalFrames = 1 };
        return data;
    }
}
