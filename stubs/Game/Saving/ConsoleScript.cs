// Stand-in for the game's ConsoleScript and Command (Assembly-CSharp): only the members the saving code uses.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ConsoleScript : MonoBehaviour
{
    public static ConsoleScript instance;
    public static List<Command> Commands = new List<Command>();

    // The game's own commands; the saving code replaces "saveandquit" in place.
    public void RegisterAllCommands()
    {
        Commands.Add(new Command("saveandquit", "Saves the game and exits to the main menu.", args =>
        {
            SaveSystem.SaveGame();
            if (PlayerCamera.main != null) PlayerCamera.main.ToMainMenu();
        }));
    }
}

public partial class Command
{
    public string name;
    public string description;
    public Action<string[]> action;

    public Command(string name, string description, Action<string[]> action)
    {
        this.name = name;
        this.description = description;
        this.action = action;
    }
}
