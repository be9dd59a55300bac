// Stand-in for the game's Saveable attribute (Assembly-CSharp): type only.
using System;

[AttributeUsage(AttributeTargets.Class)]
public partial class Saveable : Attribute
{
}
