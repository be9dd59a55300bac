// Stand-in for the game's Setting, its typed subclasses and SettingSaveData (Assembly-CSharp): only the members the plug-in uses.
using System;
using UnityEngine;

public partial class Setting
{
    /// <summary>Tab a setting is listed on. The plug-in casts values of 100 and up in for its own tabs.</summary>
    public enum SettingCategory
    {
        General,
        Video,
        Mechanics,
        Audio,
        Controls,
        Keybinds
    }

    public SettingCategory category;
    public Action apply;

    public void Apply()
    {
        apply?.Invoke();
    }

    public virtual void SetValue(float value)
    {
    }

    public virtual void SetValue(int value)
    {
    }

    public virtual void SetValue(bool value)
    {
    }

    public virtual void SetValue(KeyCode value)
    {
    }

    /// <summary>Stand-in only: the value written to settings.json.</summary>
    internal virtual object SaveValue => null;
}

public partial class SettingBool : Setting
{
    public override void SetValue(bool value)
    {
        this.value = value;
    }

    internal override object SaveValue => value;
}

public partial class SettingFloat : Setting
{
    public float value;
    public float min;
    public float max = 1f;

    public override void SetValue(float value)
    {
        this.value = Mathf.Clamp(value, min, max);
    }

    /// <summary>Text shown next to the slider.</summary>
    public virtual string GetDisplayString()
    {
        return value.ToString("0.##");
    }

    internal override object SaveValue => value;
}

public partial class SettingInt : Setting
{
    public int min;
    public int max = 100;

    public override void SetValue(int value)
    {
        this.value = Mathf.Clamp(value, min, max);
    }

    internal override object SaveValue => value;
}

public partial class SettingDropdown : Setting
{
    public int value;
    /// <summary>Stand-in only: the locale key suffix of each choice ("gameset" + name + choice).</summary>
    public string[] options = new string[0];

    public override void SetValue(int value)
    {
        this.value = value;
    }

    internal override object SaveValue => value;
}

public partial class SettingKeybind : Setting
{
    public KeyCode value;

    public override void SetValue(KeyCode value)
    {
        this.value = value;
    }

    public string GetDisplayString()
    {
        return value == KeyCode.None ? Locale.GetOther("keybindnotset") : InputDisplayHelper.GetFriendlyName(value);
    }

    internal override object SaveValue => (int)value;
}

/// <summary>One entry of settings.json.</summary>
public partial class SettingSaveData
{
    public string name;
    public object value;
}
