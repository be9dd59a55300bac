// Stand-in for the game's console Command (Assembly-CSharp): only the members the plug-in uses.
using System;
using System.Collections.Generic;

public class Command
{
    public string name;
    public string description;
    public Action<string[]> action;
    // Key = argument position after the command name, value = the suggestions for it.
    public Dictionary<int, List<string>> argAutofill;
    // (type and name, explanation) per argument.
    public (string, string)[] argDescription;

    public Command(string name, string description, Action<string[]> action)
        : this(name, description, action, null)
    {
    }

    public Command(string name, string description, Action<string[]> action, Dictionary<int, List<string>> argAutofill, params (string, string)[] argDescription)
    {
        this.name = name;
        this.description = description;
        this.action = action;
        this.argAutofill = argAutofill;
        this.argDescription = argDescription ?? Array.Empty<(string, string)>();
    }

    public string GetShortDescription(bool selected)
    {
        var text = name;
        foreach (var arg in argDescription)
            text += " [" + arg.Item1 + "]";
        return selected ? text + " - " + description : text;
    }
}
