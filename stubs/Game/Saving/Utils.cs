// Stand-in for the game's Utils (Assembly-CSharp): only the members the saving code uses.
public static partial class Utils
{
    public static float OutCubic(float t)
    {
        float inverse = 1f - t;
        return 1f - inverse * inverse * inverse;
    }
}
