// Stand-in for the game's Locale (Assembly-CSharp): only the members the saving code uses.
public static partial class Locale
{
    // Without language files, a building text is its key.
    public static string GetBuilding(string id)
    {
        return id;
    }
}
