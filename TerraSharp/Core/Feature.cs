/*
 * Names the features the profiler measures and the ratings it gives their cost. Feature values
 * index the profiler's arrays, so they stay contiguous from 0, and None collects the time spent
 * outside any measured feature.
 */
namespace TerraSharp.Core;

public enum Feature
{
    None,
    ShotPreview,
    NpcMotion,
    AutoDodge,
    MagicBullets,
}

/// <summary>A feature's cost per tick, from not running at all up to a large share of the frame.</summary>
public enum Impact
{
    Idle,
    Negligible,
    Low,
    Medium,
    High,
}
