// Stand-in for the game's FastNoiseLite noise generator (Assembly-CSharp): a seeded value noise,
// only as much as the world generation stand-in reads.
public class FastNoiseLite
{
    private readonly int seed;
    private const float frequency = 0.05f;

    public FastNoiseLite(int seed)
    {
        this.seed = seed;
    }

    /// <summary>Smoothly interpolated lattice values in [-1, 1], the same for the same seed.</summary>
    public float GetNoise(float x, float y)
    {
        x *= frequency;
        y *= frequency;
        int x0 = (int)System.Math.Floor(x), y0 = (int)System.Math.Floor(y);
        float tx = x - x0, ty = y - y0;
        tx = tx * tx * (3f - 2f * tx);
        ty = ty * ty * (3f - 2f * ty);
        float a = Lerp(Value(x0, y0), Value(x0 + 1, y0), tx);
        float b = Lerp(Value(x0, y0 + 1), Value(x0 + 1, y0 + 1), tx);
        return Lerp(a, b, ty);
    }

    private float Value(int x, int y)
    {
        unchecked
        {
            int hash = seed ^ (x * 501125321) ^ (y * 1136930381);
            hash *= 0x27d4eb2d;
            hash ^= hash >> 15;
            return (hash & 0xFFFF) / 32767.5f - 1f;
        }
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
