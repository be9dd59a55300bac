// Stand-in for the game's Sound, MusicManager and MP3Menu (Assembly-CSharp): one-shot sounds played through an AudioSource, the music and drone sources, and the music player's track list.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;

public static partial class Sound
{
    /// <summary>Plays the clip on a new AudioSource object at the position, with the given volume and pitch.</summary>
    public static AudioSource Play(AudioClip clip, Vector2 position, bool global, bool randomPitch, Transform parent, float volume, float pitch, bool ignorePause, bool loop)
    {
        var obj = new GameObject(clip != null ? clip.name : "Sound");
        obj.transform.SetParent(parent);
        obj.transform.position = position;
        AudioSource source = obj.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = volume;
        source.pitch = pitch;
        source.loop = loop;
        source.Play();
        return source;
    }

    /// <summary>Looks the clip up under Resources "Sounds/".</summary>
    public static AudioSource Play(string clipName, Vector3 position, bool global, bool randomPitch, Transform parent, float volume, float pitch, bool ignorePause, bool loop)
        => Play(Resources.Load<AudioClip>("Sounds/" + clipName), position, global, randomPitch, parent, volume, pitch, ignorePause, loop);
}

public partial class MusicManager : MonoBehaviour
{
    public class DroneTrack
    {
        public AudioClip clip;
        public float volume = 1f;
    }

    public List<DroneTrack> droneTracks = new List<DroneTrack>();
    public float musicVolume = 1f;
    private List<AudioSource> droneSources = new List<AudioSource>();
    private AudioSource source;

    private void Awake()
    {
        source = gameObject.AddComponent<AudioSource>();
    }

    /// <summary>Keeps one source per drone track, each at its track's volume, and the music at the music volume.</summary>
    private void Update()
    {
        while (droneSources.Count < droneTracks.Count)
        {
            AudioSource drone = gameObject.AddComponent<AudioSource>();
            drone.clip = droneTracks[droneSources.Count].clip;
            droneSources.Add(drone);
        }
        for (int i = 0; i < droneTracks.Count; i++)
            droneSources[i].volume = droneTracks[i].volume;
        source.volume = musicVolume;
    }
}

public partial class MP3Menu : MonoBehaviour
{
    public static List<AudioClip> clips = new List<AudioClip>();
    public static List<string> dropdownList = new List<string>();
    public TMP_Dropdown dropdown;

    private void Start()
    {
        if (clips.Count > 0) return;
        foreach (AudioClip clip in Resources.LoadAll<AudioClip>("Sounds/music"))
        {
            clips.Add(clip);
            dropdownList.Add(clip.name);
        }
        StartCoroutine(LoadAllMusic());
    }

    /// <summary>Adds each audio file of the Music folder next to the game's data after the built-in tracks.</summary>
    private IEnumerator LoadAllMusic()
    {
        string folder = Path.Combine(Application.dataPath, "Music");
        if (Directory.Exists(folder))
            foreach (string file in Directory.GetFiles(folder))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                clips.Add(AudioClip.Create(name, 44100, 1, 44100, false));
                dropdownList.Add(name);
                yield return null;
            }
        if (dropdown != null)
        {
            dropdown.ClearOptions();
            dropdown.AddOptions(dropdownList);
        }
    }
}
