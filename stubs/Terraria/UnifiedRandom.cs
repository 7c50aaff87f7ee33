// Part of the host stand-in (stubs/Terraria): a plain MonoGame game in place of the modded host.
// This file holds UnifiedRandom, the type of Main.rand.
namespace Terraria.Utilities;

public class UnifiedRandom
{
    private readonly Random _random;

    public UnifiedRandom()
    {
        _random = new Random();
    }

    public UnifiedRandom(int Seed)
    {
        _random = new Random(Seed);
    }

    public int Next(int maxValue) => _random.Next(maxValue);

    public int Next(int minValue, int maxValue) => _random.Next(minValue, maxValue);

    public float NextFloat() => (float)_random.NextDouble();
}
