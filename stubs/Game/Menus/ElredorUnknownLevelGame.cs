// Stand-in for the game's namespace ElredorUnknownLevelGame (Assembly-CSharp): QoLSettingsMenu.cs imports it and uses none of its types.
namespace ElredorUnknownLevelGame
{
    internal static class NamespaceMarker
    {
    }
}
