// Stand-in for the game's run settings (Assembly-CSharp): the setting kinds, lookup by id and the "normal" preset.
using System;
using System.Collections.Generic;

public partial class RunSettings
{
    static readonly List<RunSettingPreset> presets = new List<RunSettingPreset>
    {
        new RunSettingPreset
        {
            id = "normal",
            presetValues = new Dictionary<string, object>
            {
                // The values WorldGeneration.GetRunSettingFloat/Bool give for a setting the run lacks.
                { "timelimit", 1f }, { "lootmultiplier", 1f }, { "lockpickprecision", 1f }, { "oreamount", 1f },
                { "permanentaddiction", false }, { "mindwiped", false }, { "zeroskills", false },
                { "blind", false }, { "amputee", false },
            }
        }
    };

    public static RunSettingPreset GetPreset(string id) => presets.Find(p => p.id == id);

    public static RunSetting GetSetting(string id) => Array.Find(settingTypes, s => s != null && s.id == id);
}

public partial class RunSetting
{
    public string id;
}

public partial class RunSettingFloat : RunSetting { }

public partial class RunSettingBool : RunSetting { }

public partial class RunSettingDropdown : RunSetting { }

public partial class RunSettingPreset
{
    public string id;
    public Dictionary<string, object> presetValues = new Dictionary<string, object>();
}
