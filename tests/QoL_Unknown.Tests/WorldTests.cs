using System;
using System.Linq;
using HarmonyLib;
using QoL_Unknown;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

public class WorldTests : PluginTest
{
    public WorldTests(PluginFixture fixture) : base(fixture) { }

    // Sets a mod settings row as the settings menu does (value, then Apply), runs the body, then puts the row back.
    static void WithSetting(string id, object value, Action body)
    {
        Setting row = Settings.Get<Setting>(id);
        Assert.NotNull(row);
        object was = Read(row);
        try { Write(row, value); body(); }
        finally { Write(row, was); }
    }

    static object Read(Setting row) => row switch
    {
        SettingBool b => b.value, SettingFloat f => f.value, SettingInt i => i.value, SettingDropdown d => d.value, _ => null,
    };

    static void Write(Setting row, object value)
    {
        switch (value)
        {
            case bool b: row.SetValue(b); break;
            case float f: row.SetValue(f); break;
            case int i: row.SetValue(i); break;
        }
        row.Apply();
    }


    // Switches a QoL module as its checkbox does, runs the body, then puts the switch and its PlayerPrefs key back.
    static void WithModule(string id, bool on, Action body)
    {
        bool had = PlayerPrefs.HasKey(id), was = QoLModuleManager.IsEnabled(id);
        try { QoLModuleManager.SetEnabled(id, on); body(); }
        finally { QoLModuleManager.SetEnabled(id, was); if (!had) PlayerPrefs.DeleteKey(id); }
    }

    // Keeps the PlayerPrefs keys a test writes through the plug-in (string, int or float) and puts them back afterwards.
    static void KeepingPrefs(string[] keys, Action body)
    {
        var saved = new System.Collections.Generic.Dictionary<string, object>();
        foreach (string key in keys)
            if (PlayerPrefs.HasKey(key))
                saved[key] = PlayerPrefs.GetString(key, "\0") != "\0" ? PlayerPrefs.GetString(key)
                    : PlayerPrefs.GetInt(key, int.MinValue) != int.MinValue ? PlayerPrefs.GetInt(key) : (object)PlayerPrefs.GetFloat(key);
        try { body(); }
        finally
        {
            foreach (string key in keys)
            {
                PlayerPrefs.DeleteKey(key);
                switch (saved.TryGetValue(key, out object v) ? v : null)
                {
                    case string text: PlayerPrefs.SetString(key, text); break;
                    case int number: PlayerPrefs.SetInt(key, number); break;
                    case float number: PlayerPrefs.SetFloat(key, number); break;
                }
            }
        }
    }

    static AudioSource Play(string clip, float volume = 1f, float pitch = 1f)
    {
        AudioSource source = Sound.Play(AudioClip.Create(clip, 100, 1, 44100, false), Vector2.zero, false, false, null, volume, pitch, false, false);
        UnityEngine.Object.Destroy(source.gameObject);
        return source;
    }


    static Transform FindDeep(Transform root, string name)
    {
        if (root.name == name) return root;
        for (int i = 0; i < root.childCount; i++)
        {
            Transform hit = FindDeep(root.GetChild(i), name);
            if (hit != null) return hit;
        }
        return null;
    }

    static string[] DeathLines(PlayerCamera cam)
    {
        var lines = new string[WorldAreaObjects.DeathStatLines];
        for (int i = 0; i < lines.Length; i++) lines[i] = cam.deathStats.GetChild(i).GetComponent<TMPro.TextMeshProUGUI>().text;
        return lines;
    }

    // Dies in a fresh run with the death screen showing the given stat lines and returns the camera on the death screen.
    static PlayerCamera DieWith(string tag)
    {
        GameHost.StartRun();
        var cam = PlayerCamera.main;
        for (int i = 0; i < WorldAreaObjects.DeathStatLines; i++)
            cam.deathStats.GetChild(i).GetComponent<TMPro.TextMeshProUGUI>().text = $"{tag} stat {i}";
        cam.body.alive = false;
        HostLoop.Steps(3);
        return cam;
    }


    static int Placed(string what) => WorldGeneration.world.placedEntities.Count(e => e.StartsWith(what + " "));

    static ushort[,] Blocks() => Traverse.Create(WorldGeneration.world).Field<ushort[,]>("worldBlocks").Value;

    static int CountBlocks(ushort id) => Blocks().Cast<ushort>().Count(b => b == id);

    // Sets spawn multipliers as the density rows do and puts them (and their PlayerPrefs keys) back afterwards.
    static void WithDensity(Action<string, float> set, string prefix, (string name, float value)[] values, Action body)
    {
        try { foreach (var (name, value) in values) set(name, value); body(); }
        finally { foreach (var (name, _) in values) { set(name, 1f); PlayerPrefs.DeleteKey(prefix + name); } }
    }

    static void InRun(Action body)
    {
        GameHost.StartRun();
        try { body(); }
        finally { GameHost.OpenMainMenu(); }
    }

    // At 50% every light the game sets is written at half, and a sweep brings lights back when it returns to 100%.
    [Fact]
    public void LightIntensityScalesEveryLight()
    {
        var light = new GameObject("Lamp").AddComponent<Light2D>();
        try
        {
            WithSetting("qol.video.intensity", 50f, () =>
            {
                light.intensity = 0.8f;
                Assert.Equal(0.4f, light.intensity, 3);
                light.intensity = light.intensity; // the game reading a scaled value back and writing it again
                Assert.Equal(0.4f, light.intensity, 3);
                // A jump pad's launch flash is written raw, never scaled.
                var pad = new GameObject("JumpPad", typeof(Light2D)).AddComponent<JumpPadScript>();
                var crate = new GameObject("Crate", typeof(BoxCollider2D)).AddComponent<Rigidbody2D>();
                HostLoop.Step();
                AccessTools.Method(typeof(JumpPadScript), "OnCollisionEnter2D").Invoke(pad, new object[] { new Collision2D { collider = crate.GetComponent<BoxCollider2D>() } });
                Assert.Equal(1f, pad.GetComponent<Light2D>().intensity, 3);
                UnityEngine.Object.Destroy(pad.gameObject);
                UnityEngine.Object.Destroy(crate.gameObject);
            });
            Assert.Equal(0.8f, light.intensity, 3);
        }
        finally { UnityEngine.Object.DestroyImmediate(light.gameObject); }
        // A level's own lights load at the game's intensity and are halved as it loads.
        WithSetting("qol.video.intensity", 50f, () => InRun(() =>
            Assert.Equal(0.5f, GameObject.Find("Global Light 2D").GetComponent<Light2D>().intensity, 3)));
    }

    // At 25% the camera's pain and blood shader values are blended toward neutral; at 100% they stay the game's.
    [Fact]
    public void ScreenEffectIntensityBlendsShadersTowardNeutral()
    {
        InRun(() =>
        {
            var cam = PlayerCamera.main;
            cam.body.shock = 80f;
            cam.body.bloodVolume = 20f;
            WithSetting("qol.video.effects", 0.25f, () =>
            {
                HostLoop.Step();
                Assert.Equal(0.2f, cam.mainScreenPass.GetFloat("_Pain"), 3);
                Assert.Equal(0.8f, cam.mainScreenPass.GetFloat("_BloodAmount"), 3);
            });
            HostLoop.Step();
            Assert.Equal(0.8f, cam.mainScreenPass.GetFloat("_Pain"), 3);
        });
    }

    // Anti-epilepsy caps the brain flash and a launching jump pad's flash, and tones down a spent sound cannon once.
    [Fact]
    public void AntiEpilepsyClampsFlashes()
    {
        InRun(() =>
        {
            var cam = PlayerCamera.main;
            var pad = new GameObject("JumpPad", typeof(Light2D)).AddComponent<JumpPadScript>();
            var crate = new GameObject("Crate", typeof(BoxCollider2D)).AddComponent<Rigidbody2D>();
            var cannon = new GameObject("SoundCannon").AddComponent<SoundCannon>();
            cannon.transform.position = cam.body.transform.position;
            WithSetting("qol.video.antiepilepsy", true, () =>
            {
                cam.brainFlash.color = Color.white;
                HostLoop.Step();
                Assert.Equal(0.25f, cam.brainFlash.color.a, 3);
                AccessTools.Method(typeof(JumpPadScript), "OnCollisionEnter2D").Invoke(pad, new object[] { new Collision2D { collider = crate.GetComponent<BoxCollider2D>() } });
                Assert.Equal(20f, crate.velocity.y, 3);
                Assert.Equal(0.1f, pad.GetComponent<Light2D>().intensity, 3);
                cam.bonusAbber = 0f;
                HostLoop.Steps(240);
                Assert.Equal(0.5f, cam.bonusAbber, 3);
                // The strobing flashlight state is skipped on use and held steady if reached.
                var flashlight = new GameObject("Flashlight").AddComponent<Item>();
                flashlight.id = "flashlight";
                var mode = flashlight.gameObject.AddComponent<CustomItemBehaviour>();
                var beam = new GameObject("Beam").AddComponent<Light2D>();
                beam.transform.SetParent(flashlight.transform);
                mode.state = 2;
                cam.body.UseItem(flashlight);
                Assert.Equal(0, mode.state);
                mode.state = 3;
                HostLoop.Step();
                Assert.Equal(0.5f, beam.intensity, 3);
            });
        });
    }

    // With zoom on, holding minus widens the view, and switching zoom off restores the camera's size.
    [Fact]
    public void CameraZoomKeysZoomAndRestore()
    {
        InRun(() =>
        {
            var cam = PlayerCamera.main.GetComponent<Camera>();
            float size = cam.orthographicSize;
            WithSetting("qol.video.camerazoom", true, () =>
            {
                HostInput.Press(KeyCode.Minus);
                try { HostLoop.Steps(30); } finally { HostInput.Release(KeyCode.Minus); }
                Assert.True(cam.orthographicSize > size * 1.2f, $"zoomed out: {cam.orthographicSize}");
            });
            Assert.Equal(size, cam.orthographicSize, 3);
        });
    }

    // Loud clips are turned down (firearms less than blasts), high pitch is capped; with the module off only the cap stays.
    [Fact]
    public void AudioSafetyLowersLoudClipsAndCapsPitch()
    {
        WithModule("qol_audio_safety", true, () =>
        {
            Assert.Equal(0.15f, Play("Explosion2").volume, 3);
            Assert.Equal(0.35f, Play("pistolshot").volume, 3);
            Assert.Equal(0.5f, Play("glassbreak").volume, 3);
            AudioSource quiet = Play("footstep", 0.8f, 2f);
            Assert.Equal(0.8f, quiet.volume, 3);
            Assert.Equal(1.25f, quiet.pitch, 3);
        });
        WithModule("qol_audio_safety", false, () =>
        {
            AudioSource loud = Play("explosion", 1f, 1.5f);
            Assert.Equal(1f, loud.volume, 3);
            Assert.Equal(1.25f, loud.pitch, 3);
        });
    }

    // `noise change` sets a per-sound volume that replaces the built-in cut (also with the module off), is
    // listed, survives a reload from PlayerPrefs and is removed again; bad input is refused.
    [Fact]
    public void NoiseCommandOverridesASoundsVolume()
    {
        KeepingPrefs(new[] { "QoL_AudioOverrides" }, () =>
        {
            Assert.Contains("Set volume for \"explosion\" to 0.5 (50%)", Type("noise change Explosion 50"));
            Assert.Equal(0.5f, Play("explosion_far").volume, 3);
            WithModule("qol_audio_safety", false, () => Assert.Equal(0.5f, Play("explosion").volume, 3));
            Assert.Contains("\"explosion\": 50%", Type("noise list"));
            Assert.Contains("explosion=0.5", PlayerPrefs.GetString("QoL_AudioOverrides"));
            Assert.Contains("Set volume for \"explosion\" to 1.2", Type("noise change explosion 3"));
            Assert.Contains("Invalid volume", Type("noise change explosion loud"));
            Assert.Contains("Unknown action", Type("noise mute explosion"));
            // Music and drone tracks keep their override without compounding frame after frame.
            Type("noise change theme 50");
            var music = UnityEngine.Object.FindObjectOfType<MusicManager>() ?? new GameObject("MusicManager").AddComponent<MusicManager>();
            var theme = AudioClip.Create("theme", 100, 1, 44100, false);
            Traverse.Create(music).Field<AudioSource>("source").Value.clip = theme;
            music.droneTracks.Add(new MusicManager.DroneTrack { clip = theme, volume = 0.8f });
            HostLoop.Steps(5);
            Assert.Equal(0.5f, Traverse.Create(music).Field<AudioSource>("source").Value.volume, 3);
            Assert.Equal(0.4f, Traverse.Create(music).Field<System.Collections.Generic.List<AudioSource>>("droneSources").Value[0].volume, 3);
            UnityEngine.Object.Destroy(music.gameObject);
            Type("noise remove theme");
            Assert.Contains("Removed override", Type("noise remove explosion"));
            Assert.Contains("No override found", Type("noise remove explosion"));
            Assert.Equal(0.15f, Play("explosion").volume, 3);
        });
    }

    // Tracks from the Music folder are listed before the built-in ones, in clip list and dropdown alike.
    [Fact]
    public void CustomMusicIsListedFirst()
    {
        string folder = System.IO.Path.Combine(Application.dataPath, "Music");
        System.IO.Directory.CreateDirectory(folder);
        string track = System.IO.Path.Combine(folder, "mytrack.ogg");
        System.IO.File.WriteAllText(track, "");
        Resources.Register("Sounds/music/theme", AudioClip.Create("theme", 100, 1, 44100, false));
        MP3Menu.clips.Clear();
        MP3Menu.dropdownList.Clear();
        try
        {
            GameHost.OpenMainMenu();
            HostLoop.Steps(5);
            Assert.Equal(new[] { "mytrack", "theme" }, MP3Menu.dropdownList);
            Assert.Equal("mytrack", MP3Menu.clips[0].name);
            var dropdown = UnityEngine.Object.FindObjectOfType<MP3Menu>().dropdown;
            Assert.Equal("mytrack", dropdown.options[0].text);
            Assert.Equal(0, dropdown.value);
        }
        finally
        {
            System.IO.File.Delete(track);
            MP3Menu.clips.Clear();
            MP3Menu.dropdownList.Clear();
        }
    }

    // Each death screen is written as a report; the arrows browse older ones (wrapping) and the counter follows.
    [Fact]
    public void CasualtyReportsAreSavedAndBrowsed()
    {
        string folder = System.IO.Path.Combine(SaveManager.SaveFolder, "casualty_reports");
        if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, true);
        try
        {
            DieWith("first");
            Assert.Single(System.IO.Directory.GetFiles(folder, "*.json"));
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "0.json"), "not a report"); // skipped when read
            var cam = DieWith("second");
            Assert.Equal(3, System.IO.Directory.GetFiles(folder, "*.json").Length);
            Transform root = cam.deathStats.parent;
            var counter = FindDeep(root, "ReportPageIndicator").GetComponent<TMPro.TextMeshProUGUI>();
            Assert.Equal("2/2", counter.text);
            FindDeep(root, "PrevReportButton").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.Equal("first stat 0", DeathLines(cam)[0]);
            Assert.Equal("first stat 13", DeathLines(cam)[13]);
            Assert.Equal("1/2", counter.text);
            FindDeep(root, "PrevReportButton").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Assert.Equal("second stat 0", DeathLines(cam)[0]);
            Assert.Equal("2/2", counter.text);
        }
        finally
        {
            GameHost.OpenMainMenu();
            if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, true);
        }
    }

    // With emetophobia on a vomit shows no particles and no mouth effects but still costs food and water;
    // a vomit particle gets blank splats, also when it has no particle system.
    [Fact]
    public void EmetophobiaHidesVomitButKeepsItsCost()
    {
        InRun(() =>
        {
            var body = PlayerCamera.main.body;
            var vomiter = body.GetComponent<Vomiter>();
            var prefab = new GameObject("VomitParticles");
            prefab.SetActive(false);
            vomiter.vomitParticlePrefab = prefab;
            WithSetting("qol.game.emetophobia", true, () =>
            {
                float hunger = body.hunger, thirst = body.thirst;
                vomiter.Vomit();
                HostLoop.Steps(90);
                Assert.Equal(hunger - 17f, body.hunger, 2);
                Assert.Equal(thirst - 10f, body.thirst, 2);
                Assert.Equal(0, body.talker.vomitEffects);
                Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name.StartsWith("VomitParticles"));

                var splat = new GameObject("Vomit").AddComponent<BleedParticle>();
                splat.vomit = true;
                splat.wallBleedPrefab = prefab;
                HostLoop.Step();
                Assert.Equal("QoLBlankSplat", Traverse.Create(splat).Field<GameObject>("wallBleed").Value.name);
                Assert.NotNull(Traverse.Create(splat).Field("particles").GetValue());
            });
            Time.timeScale = 1f;
            vomiter.Vomit();
            HostLoop.Steps(90);
            Assert.Equal(1, body.talker.vomitEffects);
        });
    }

    // Entity density scales each entity's spawn range (x0 places none), a content library building's too,
    // and the elder thornback limit of three.
    [Fact]
    public void EntityDensityScalesSpawnsAndTheElderLimit()
    {
        var buildings = CUCoreLib.Registries.BuildingEntityRegistry.Definitions;
        buildings["modturret"] = new CUCoreLib.Data.CustomBuildingEntityDefinition
        {
            SpawnMinPerChunk = 1f, SpawnMaxPerChunk = 1f, GenerationStyle = CUCoreLib.Data.GenerationStyle.PerChunk,
        };
        try
        {
            WithDensity(EntitySpawnManager.SetMultiplier, "SpawnMult_", new[] { ("glowplant", 0f), ("thornbackelder", 2f), ("modturret", 2f) }, () => InRun(() =>
            {
                Assert.Equal(0, Placed("glowplant"));
                Assert.Equal(6, Placed("thornbackelder"));
                Assert.Equal(72, Placed("modturret"));
            }));
            InRun(() =>
            {
                Assert.True(Placed("glowplant") >= 36, "vanilla places one to three per chunk");
                Assert.Equal(3, Placed("thornbackelder"));
                Assert.Equal(36, Placed("modturret"));
            });
        }
        finally
        {
            buildings.Remove("modturret");
        }
    }

    // Structure density x0 removes life pods and drop capsules, and rolls away a named structure with its entity;
    // a content library structure's count is scaled for the run and put back after it.
    [Fact]
    public void StructureDensityRemovesStructures()
    {
        var structures = CUCoreLib.Registries.StructureRegistry.SpawnCounts;
        structures["ModHut"] = new[] { 4 };
        WithDensity(StructureSpawnManager.SetMultiplier, "StructMult_", new[] { ("Lifepod", 0f), ("dropcapsule", 0f), ("Structures/CratePod", 0f), ("ModHut", 0.5f) }, () => InRun(() =>
        {
            Assert.Equal(0, Placed("Lifepod"));
            Assert.Equal(0, Placed("dropcapsule"));
            Assert.Equal(2, Placed("ModHut"));
            Assert.Equal(new[] { 4 }, structures["ModHut"]);
            structures.Remove("ModHut");
            var world = WorldGeneration.world;
            var tile = ScriptableObject.CreateInstance<UnityEngine.Tilemaps.Tile>();
            world.tiles = new UnityEngine.Tilemaps.TileBase[] { null, null, null, tile };
            var structure = new GameObject("Structures/CratePod");
            var map = new GameObject("Tiles").AddComponent<UnityEngine.Tilemaps.Tilemap>();
            map.transform.SetParent(structure.transform);
            map.SetTile(new Vector3Int(0, 0, 0), tile);
            world.GenerateObjectAtPos(new Vector2Int(5, 5), map, 1f, false);
            Assert.Null(world.GenerateEntityAtPos(new GameObject("crate"), new Vector2Int(5, 6)));
            Assert.NotEqual(3, Blocks()[5, 5]);
            StructureSpawnManager.SetMultiplier("Structures/CratePod", 1f);
            world.GenerateObjectAtPos(new Vector2Int(5, 5), map, 1f, false);
            Assert.NotNull(world.GenerateEntityAtPos(new GameObject("crate"), new Vector2Int(5, 6)));
            Assert.Equal(3, Blocks()[5, 5]);
        }));
    }

    // With V6 titanium on, layers above depth 4 get ilmenite veins; off, the game's ore pass runs.
    [Fact]
    public void V6IlmeniteReplacesTheOrePassOnEarlyLayers()
    {
        WithSetting("qol.game.v6ilmenite", true, () => InRun(() =>
        {
            Assert.True(CountBlocks(34) > 0, "ilmenite veins");
            Assert.Equal(0, Placed("ore"));
        }));
        InRun(() => Assert.Equal(0, CountBlocks(34)));
    }

    // Faster minigames (wider lockpick angle, 5-9 digit keypad codes), a tool found inside a carried bag,
    // and the keypad screen raised above the save panel while it runs.
    [Fact]
    public void MinigamesAreFasterAndFindToolsInBags()
    {
        InRun(() =>
        {
            var minigames = MinigameBase.main;
            var keypad = new GameObject("Keypad", typeof(BuildingEntity)).AddComponent<Openable>();
            keypad.isKeypad = true;
            var door = new GameObject("Door", typeof(BuildingEntity)).AddComponent<Openable>();
            var savePanel = WorldGeneration.world.savePanel.transform;
            WithSetting("qol.game.minigameqol", true, () =>
            {
                keypad.OnUse();
                string code = ((KeypadMinigame)minigames.current).code;
                Assert.InRange(code.Length, 5, 9);
                Assert.True(minigames.minigameScreen.GetSiblingIndex() > savePanel.GetSiblingIndex(), "keypad above the save panel");
                minigames.EndMinigame();
                Assert.True(minigames.minigameScreen.GetSiblingIndex() < savePanel.GetSiblingIndex(), "order restored");
                keypad.OnUse();
                Assert.Equal(code, ((KeypadMinigame)minigames.current).code);
                minigames.EndMinigame();
                door.OnUse();
                Assert.Equal(20f, ((LockpingMinigame)minigames.current).anglePrecision, 3);
                minigames.EndMinigame();
            });
            door.OnUse();
            Assert.Equal(10f, ((LockpingMinigame)minigames.current).anglePrecision, 3);
            minigames.EndMinigame();
            var other = new GameObject("Keypad2", typeof(BuildingEntity)).AddComponent<Openable>();
            other.isKeypad = true;
            other.OnUse();
            Assert.Equal(10, ((KeypadMinigame)minigames.current).code.Length);
            minigames.EndMinigame();

            var cam = PlayerCamera.main;
            var bag = new GameObject("Bag", typeof(Container)).AddComponent<Item>();
            bag.id = "backpack";
            var tweezers = new GameObject("Tweezers").AddComponent<Item>();
            tweezers.id = "tweezers";
            tweezers.transform.SetParent(bag.transform);
            cam.body.PickUpItem(bag, 0);
            var limb = new GameObject("UpperArm").AddComponent<Limb>();
            limb.hasShrapnel = true;
            cam.selectedLimb = limb;
            try
            {
                cam.WoundSpecialAction();
                var shrapnel = Assert.IsType<ShrapnelMinigame>(minigames.current);
                Assert.True(shrapnel.hasTweezers);
                Assert.Same(tweezers, shrapnel.item);
                Assert.Equal(0.99f, tweezers.condition, 3);
                minigames.EndMinigame();
                cam.body.allowUseItem = false;
                float happiness = cam.body.happiness;
                cam.WoundSpecialAction();
                Assert.Null(minigames.current);
                Assert.Equal(happiness - 1f, cam.body.happiness, 3);
            }
            finally { cam.body.allowUseItem = true; cam.body.slots[0].item = null; }
        });
    }

    // Disabling the radline switches an active one off and keeps it from starting again.
    [Fact]
    public void DisabledRadlineNeverActivates()
    {
        KeepingPrefs(new[] { "DisableRadline", "radlinedisable" }, () => InRun(() =>
        {
            var line = RadiationLine.line;
            line.Activate();
            WithSetting("qol.game.disableradline", true, () =>
            {
                Assert.False(line.active);
                line.Activate();
                Assert.False(line.active);
            });
            line.Activate();
            Assert.True(line.active);
        }));
    }

    // A charging sound cannon gets a yellow arrow above the player pointing at it and one spoken warning;
    // the arrow goes when it fires, and none shows with the module off or with damaged hearing.
    [Fact]
    public void SoundCannonIndicatorPointsAtAChargingCannon()
    {
        InRun(() =>
        {
            var body = PlayerCamera.main.body;
            GameObject Arrow(SoundCannon c) => GameObject.Find("SoundCannonIndicator_" + c.GetInstanceID());
            var cannon = new GameObject("SoundCannon").AddComponent<SoundCannon>();
            cannon.transform.position = body.transform.position + new Vector3(10f, 0f, 0f);
            HostLoop.Steps(3);
            GameObject arrow = Arrow(cannon);
            Assert.NotNull(arrow);
            Assert.NotNull(arrow.GetComponent<SpriteRenderer>().sprite);
            Assert.True(arrow.transform.position.x > body.transform.position.x, "offset toward the cannon");
            Assert.Equal("..what's that noise?", body.talker.lastLine);
            body.talker.lastLine = null;
            HostLoop.Steps(200);
            Assert.Null(Arrow(cannon));
            Assert.Null(body.talker.lastLine);

            WithModule("qol_game_soundcannon_indicator", false, () =>
            {
                var quiet = new GameObject("SoundCannon").AddComponent<SoundCannon>();
                quiet.transform.position = body.transform.position;
                HostLoop.Steps(3);
                Assert.Null(Arrow(quiet));
                UnityEngine.Object.Destroy(quiet.gameObject);
            });
            body.hearingLoss = 80f;
            var deafened = new GameObject("SoundCannon").AddComponent<SoundCannon>();
            deafened.transform.position = body.transform.position;
            HostLoop.Steps(3);
            Assert.Null(Arrow(deafened));
            body.hearingLoss = 0f;
        });
    }

    // A water stream eases what is in it toward its speed instead of setting it at once.
    [Fact]
    public void WaterPusherEasesInsteadOfSnapping()
    {
        InRun(() =>
        {
            var pusher = new GameObject("WaterPusher").AddComponent<WaterPusher>();
            var crate = new GameObject("Crate", typeof(BoxCollider2D)).AddComponent<Rigidbody2D>();
            var stay = AccessTools.Method(typeof(WaterPusher), "OnTriggerStay2D");
            stay.Invoke(pusher, new object[] { crate.GetComponent<BoxCollider2D>() });
            Assert.Equal(0.75f, crate.velocity.x, 3);
            stay.Invoke(pusher, new object[] { crate.GetComponent<BoxCollider2D>() });
            Assert.Equal(0.75f + (15f - 0.75f) * 0.05f, crate.velocity.x, 3);
            stay.Invoke(pusher, new object[] { null });
        });
    }

    // "Blocks" stops a protected creature breaking blocks, "Items" stops it destroying items; other creatures keep both.
    [Fact]
    public void CreatureGriefingModesProtectBlocksOrItems()
    {
        InRun(() =>
        {
            var world = WorldGeneration.world;
            var hit = AccessTools.Method(typeof(SpiderHandler), "OnCollisionEnter2D");
            Vector2Int block = new Vector2Int(10, 10);
            (bool blockBroken, bool itemGone) Bite(string creature)
            {
                world.SetBlock(block, 1);
                var spider = new GameObject(creature).AddComponent<SpiderHandler>();
                spider.burrowWalls = true;
                var item = new GameObject("Rock", typeof(BoxCollider2D)).AddComponent<Item>();
                var contact = new ContactPoint2D { point = world.BlockToWorldPos(block) + new Vector2(0.5f, 0.5f), normal = Vector2.zero };
                hit.Invoke(spider, new object[] { new Collision2D { collider = item.GetComponent<BoxCollider2D>(), contacts = new[] { contact } } });
                HostLoop.Step();
                return (Blocks()[block.x, block.y] == 0, item == null);
            }
            KeepingPrefs(new[] { "qol.game.preventcreaturegriefing" }, () =>
            {
                WithSetting("qol.game.preventcreaturegriefing", 2, () =>
                {
                    Assert.Equal((false, true), Bite("snowstrider(Clone)"));
                    Assert.Equal((true, true), Bite("cavespider"));
                });
                WithSetting("qol.game.preventcreaturegriefing", 1, () => Assert.Equal((true, false), Bite("cryodrone")));
                WithSetting("qol.game.preventcreaturegriefing", 3, () => Assert.Equal((false, false), Bite("thornbackyoung")));
                Assert.Equal((true, true), Bite("snowstrider"));
            });
        });
    }

    // In unchipped runs, disabling line of sight hides the overlay; module qol_vis_los stops it outlining blocks in the dark.
    [Fact]
    public void LineOfSightOverlayFollowsItsSettingAndModule()
    {
        KeepingPrefs(new[] { "DisableLineOfSight" }, () =>
        {
            InRun(() => Assert.Equal(0f, GameObject.Find("LineOfSight").GetComponent<SpriteRenderer>().material.GetFloat("_OutlineBlocks")));
            WithModule("qol_vis_los", false, () => InRun(() =>
                Assert.Equal(1f, GameObject.Find("LineOfSight").GetComponent<SpriteRenderer>().material.GetFloat("_OutlineBlocks"))));
            WorldGeneration.unchipped = true;
            try
            {
                InRun(() =>
                {
                    var overlay = GameObject.Find("LineOfSight");
                    WithSetting("qol.game.disablelineofsight", true, () => Assert.False(overlay.activeSelf));
                    Assert.True(overlay.activeSelf);
                });
                WithSetting("qol.game.disablelineofsight", true, () => InRun(() => Assert.Null(GameObject.Find("LineOfSight"))));
            }
            finally { WorldGeneration.unchipped = false; }
        });
    }

    // The real-time scanner keeps pointing the arrow from where the player is now, so it flips once the chip is passed.
    [Fact]
    public void NanoTechScannerArrowFollowsThePlayer()
    {
        KeepingPrefs(new[] { "NanoTechScannerRealtime" }, () => InRun(() =>
        {
            var cam = PlayerCamera.main;
            Vector2 start = cam.body.transform.position;
            cam.SetChipIndicatorPos(start + new Vector2(5f, 0f));
            float toTheRight = cam.chipIndicator.eulerAngles.z;
            cam.body.transform.position = start + new Vector2(10f, 0f);
            HostLoop.Step();
            Assert.Equal(toTheRight, cam.chipIndicator.eulerAngles.z, 1);
            WithSetting("qol.game.nanotechrealtime", true, () =>
            {
                HostLoop.Step();
                Assert.Equal((toTheRight + 180f) % 360f, cam.chipIndicator.eulerAngles.z, 1);
                cam.SetChipIndicatorPos(null);
                HostLoop.Step();
                Assert.False(cam.chipIndicator.gameObject.activeSelf);
            });
        }));
    }

    static bool StandsSafely()
    {
        var world = WorldGeneration.world;
        Vector2Int at = world.WorldToBlockPos(PlayerCamera.main.body.transform.position);
        return Blocks()[at.x, at.y] == 0 && Blocks()[at.x, at.y + 1] == 0 && Blocks()[at.x, at.y - 1] != 0;
    }

    // A new layer puts the player on an open spot with ground below; with the setting off the game's spot stays.
    [Fact]
    public void SafeSpawnMovesThePlayerToAnOpenSpot()
    {
        KeepingPrefs(new[] { "SafeLayerSpawn" }, () =>
        {
            int unsafeSpawns = 0;
            WithSetting("qol.game.safespawn", false, () =>
            {
                for (int i = 0; i < 5; i++)
                    InRun(() =>
                    {
                        Assert.Equal(-(int)WorldGeneration.world.height / 2 + 2f, PlayerCamera.main.body.transform.position.y, 3);
                        if (!StandsSafely()) unsafeSpawns++;
                    });
            });
            Assert.True(unsafeSpawns > 0, "the game's own spot is often inside rock");
            WithSetting("qol.game.safespawn", true, () =>
            {
                for (int i = 0; i < 5; i++)
                    InRun(() => Assert.True(StandsSafely()));
            });
        });
    }

    // With the setting on, console commands no longer turn achievements off; off, the game's rule holds.
    [Fact]
    public void AchievementsSurviveConsoleCommandsWhenKept()
    {
        KeepingPrefs(new[] { "KeepAchievementsWithCheats" }, () =>
        {
            try
            {
                SteamManager.disableAchievements = false;
                WithSetting("qol.game.achievementswithcheats", true, () =>
                {
                    Type("worldrates");
                    Assert.False(SteamManager.disableAchievements);
                });
                Type("worldrates");
                Assert.True(SteamManager.disableAchievements);
                WithSetting("qol.game.achievementswithcheats", true, () =>
                {
                    Type("worldrates");
                    Assert.True(SteamManager.disableAchievements);
                });
            }
            finally { SteamManager.disableAchievements = false; }
        });
    }

    // The run screen's tutorial warning gets a course picker that cycles courses; the chosen one is the
    // tutorial's active course, an unknown one leaves the game's choice.
    [Fact]
    public void TutorialCoursePickerChoosesTheActiveCourse()
    {
        var basics = ScriptableObject.CreateInstance<TutorialCourse>();
        basics.courseName = "BasicsCourse";
        KeepingPrefs(new[] { "TutorialSelectedCourse" }, () =>
        {
            try
            {
                PlayerPrefs.DeleteKey("TutorialSelectedCourse");
                GameHost.OpenMainMenu();
                Transform picker = PreRunScript.instance.tutorialWarning.transform.Find("QoLTutorialCourse");
                var label = picker.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
                Assert.Equal("Course: Default", label.text);
                Assert.Null(new GameObject("Tutorial").AddComponent<TutorialHandler>().activeCourse);
                picker.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                Assert.Equal("Course: basicscourse", label.text);
                Assert.Same(basics, new GameObject("Tutorial").AddComponent<TutorialHandler>().activeCourse);
                picker.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                Assert.Equal("Course: craftingcourse", label.text);
                Assert.Null(new GameObject("Tutorial").AddComponent<TutorialHandler>().activeCourse);
                PlayerPrefs.SetString("TutorialSelectedCourse", "oldcourse");
                picker.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
                Assert.Equal("Course: Default", label.text);
            }
            finally { UnityEngine.Object.DestroyImmediate(basics); GameHost.OpenMainMenu(); }
        });
    }

    static void PressKey(KeyCode key)
    {
        HostInput.Press(key);
        HostLoop.Step();
        HostInput.Release(key);
        HostLoop.Step();
    }

    // At 2560x1440 a custom UI scale reaches the game's canvas scalers and the HUD's scale, a dragged item's image
    // and the selected-item overlay sit on the pointer on the scaled canvas, a hovered item's tooltip stays on screen,
    // and the wound view's item slots are moved by the scale; back at 100% all is put back and the tooltip is full size.
    [Fact]
    public void UiFixesFollowACustomUiScale()
    {
        Screen.SetResolution(2560, 1440, true);
        try
        {
            KeepingPrefs(new[] { "UIScale" }, () => InRun(() =>
            {
                var cam = PlayerCamera.main;
                var scalers = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.CanvasScaler>();
                Assert.Equal(2, scalers.Length); // the camera's Canvas and the HUD's MainCanvas
                cam.woundView.SetActive(true);
                var slot = (RectTransform)cam.woundView.transform.Find("WoundItem");
                Vector2 slotAt = slot.anchoredPosition;
                float vanillaScale = GlobalDark.uiScale;
                var edge = new Vector3(Screen.width - 4f, Screen.height / 2f, 0f);
                HostInput.MousePosition = edge;
                Vector3 at = Camera.main.ScreenToWorldPoint(HostInput.MousePosition);
                var knife = CraftingAreaObjects.SpawnItem("knife", new Vector3(at.x, at.y, 0f));
                try
                {
                    WithSetting("qol.video.uiscale", 1.5f, () =>
                    {
                        Assert.Equal(Mathf.Max(0.01f, PlayerCamera.uiScale), GlobalDark.uiScale, 3);
                        HostLoop.Step();
                        Assert.All(scalers, s => Assert.Equal(new Vector2(1280f, 720f), s.referenceResolution));
                        Assert.Equal(2f, cam.mainCanvas.scaleFactor, 3);
                        Assert.Equal(2f, PlayerCamera.uiScale, 3);
                        Assert.Equal(slotAt + new Vector2(0f, -0.5f * 400f * 0.5f), slot.anchoredPosition);
                        HostLoop.Step();
                        Assert.Equal(slotAt + new Vector2(0f, -100f), slot.anchoredPosition);

                        // The item at the screen's right edge: its tooltip box is kept inside the screen.
                        var tooltip = GlobalDark.main.tooltipRect;
                        Assert.True(tooltip.gameObject.activeInHierarchy);
                        var corners = new Vector3[4];
                        tooltip.GetWorldCorners(corners);
                        Assert.InRange(corners[2].x, 0f, Screen.width);

                        cam.dragItem = new GameObject("Dragged").AddComponent<Item>();
                        cam.dragImage.enabled = true;
                        cam.dragImage.rectTransform.localScale = new Vector3(2f, 2f, 1f);
                        HostInput.MousePosition = new Vector3(300f, 200f, 0f);
                        try
                        {
                            HostLoop.Step();
                            Assert.Equal(300f, cam.dragImage.rectTransform.position.x, 1);
                            Assert.Equal(200f, cam.dragImage.rectTransform.position.y, 1);
                            Assert.Equal(Vector3.one, cam.dragImage.rectTransform.localScale);
                            Assert.Equal(2f, cam.dragImage.rectTransform.lossyScale.x, 3);
                            Assert.False(cam.dragImage.raycastTarget);
                            // 32 canvas units right of and below the pointer, twice that on the screen.
                            Assert.Equal(new Vector3(364f, 136f, 0f), cam.selectedItemOverlay.rectTransform.position);
                            Assert.False(cam.selectedItemOverlay.raycastTarget);
                        }
                        finally { cam.dragItem = null; cam.dragImage.enabled = false; }
                        HostInput.MousePosition = edge;
                    });
                    HostLoop.Steps(15);
                    Assert.All(scalers, s => Assert.Equal(new Vector2(1920f, 1080f), s.referenceResolution));
                    Assert.Equal(slotAt, slot.anchoredPosition);
                    Assert.Equal(vanillaScale, GlobalDark.uiScale, 3);
                    Assert.True(GlobalDark.main.tooltipRect.gameObject.activeInHierarchy);
                    Assert.Equal(vanillaScale, GlobalDark.main.tooltipRect.localScale.x, 2);
                }
                finally { UnityEngine.Object.Destroy(knife.gameObject); }
            }));
        }
        finally { Screen.SetResolution(1920, 1080, true); }
    }

    // Tab closes the trade menu, the console's input is cleared after it opens, a keypad code that holds
    // the easter-egg digits does not set it off, and super sprint runs at normal speed in multiplayer.
    [Fact]
    public void SmallTweaks()
    {
        InRun(() =>
        {
            var cam = PlayerCamera.main;
            cam.tradeMenu.SetActive(true);
            PressKey(KeyCode.Tab);
            Assert.False(cam.tradeMenu.activeSelf);

            var console = ConsoleScript.instance;
            console.input.text = "`";
            PressKey(KeyCode.BackQuote);
            try
            {
                Assert.True(console.active);
                HostLoop.Steps(2);
                Assert.Equal("", console.input.text);
            }
            finally { if (console.active) PressKey(KeyCode.BackQuote); }

            var check = AccessTools.Method(typeof(KeypadMinigame), "CheckForMegalovania");
            var keypad = new KeypadMinigame(null, "12296") { match = "12296", current = "12296" };
            check.Invoke(keypad, null);
            Assert.False(keypad.megalovania);
            keypad.current = "22960";
            check.Invoke(keypad, null);
            Assert.True(keypad.megalovania);

            cam.SetTimeScale(PlayerCamera.SpeedType.SUPERSPRINT, false, false);
            float superSprint = Time.timeScale;
            Assert.True(superSprint > 1f);
            Time.timeScale = 1f;
            Together.UIMainMenu.USERINPUT_NAME = "Hank";
            Assert.True(Together.TransportLiteNetLib.OnWantToConnect("127.0.0.1:7777", Together.Net.NetType.Server));
            try
            {
                HostLoop.Steps(40); // the plug-in polls a stopped network every half second
                cam.SetTimeScale(PlayerCamera.SpeedType.SUPERSPRINT, false, false);
                Assert.Equal(1f, Time.timeScale);
            }
            finally
            {
                Together.Multiplayer._JustDisconnect();
                Together.UIMainMenu.USERINPUT_NAME = "Player";
                Time.timeScale = 1f;
            }
        });
    }
}
