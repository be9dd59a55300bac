// Stand-in for Unity's renderers and effects (Renderer, SpriteRenderer, LineRenderer, TrailRenderer, ParticleSystem,
// Animator, SortingLayer, LayerMask): they only keep the values set on them; nothing is drawn or animated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }
    public enum SpriteMaskInteraction { None = 0, VisibleInsideMask = 1, VisibleOutsideMask = 2 }
    public enum SpriteSortPoint { Center = 0, Pivot = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }

    public class Renderer : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isVisible => m_Enabled && gameObject.activeInHierarchy;
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        public int sortingOrder { get; set; }
        public int rendererPriority { get; set; }
        Material m_Material;
        public Material sharedMaterial { get => m_Material; set => m_Material = value; }
        public Material material
        {
            // Unity hands out a per-renderer copy on first access.
            get { if (m_Material != null && !m_OwnMaterial) { m_Material = new Material(m_Material); m_OwnMaterial = true; } return m_Material; }
            set { m_Material = value; m_OwnMaterial = true; }
        }
        bool m_OwnMaterial;
        public Material[] sharedMaterials { get => m_Material == null ? new Material[0] : new[] { m_Material }; set => m_Material = value?.FirstOrDefault(); }
        public Material[] materials { get => m_Material == null ? new Material[0] : new[] { material }; set => material = value?.FirstOrDefault(); }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
        public SpriteMaskInteraction maskInteraction { get; set; }
        public SpriteSortPoint spriteSortPoint { get; set; }
        public float adaptiveModeThreshold { get; set; } = 0.5f;
        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                var b = sprite.bounds; var s = transform.lossyScale;
                return new Bounds(transform.position + Vector3.Scale(b.center, s), Vector3.Scale(b.size, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))));
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        readonly List<Vector3> m_Positions = new List<Vector3> { Vector3.zero, Vector3.zero };
        public int positionCount
        {
            get => m_Positions.Count;
            set { while (m_Positions.Count < value) m_Positions.Add(Vector3.zero); if (m_Positions.Count > value) m_Positions.RemoveRange(value, m_Positions.Count - value); }
        }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < m_Positions.Count) m_Positions[index] = position; }
        public Vector3 GetPosition(int index) => m_Positions[index];
        public void SetPositions(Vector3[] positions) { positionCount = positions.Length; for (int i = 0; i < positions.Length; i++) m_Positions[i] = positions[i]; }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, m_Positions.Count); for (int i = 0; i < n; i++) positions[i] = m_Positions[i]; return n; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public void Clear() { }
    }

    public struct ParticleSystemMinMaxGradient
    {
        public Color color { get; set; }
        public ParticleSystemMinMaxGradient(Color color) { this.color = color; }
        public static implicit operator ParticleSystemMinMaxGradient(Color color) => new ParticleSystemMinMaxGradient(color);
    }
    public struct ParticleSystemMinMaxCurve
    {
        public float constant { get; set; }
        public ParticleSystemMinMaxCurve(float constant) { this.constant = constant; }
        public static implicit operator ParticleSystemMinMaxCurve(float constant) => new ParticleSystemMinMaxCurve(constant);
    }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public sealed class ParticleSystem : Component
    {
        internal int m_MaxParticles = 1000;
        internal float m_Duration = 5f, m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_SimulationSpeed = 1f, m_GravityModifier, m_RateOverTime = 10f;
        internal bool m_Loop = true, m_PlayOnAwake = true, m_Emission = true;
        internal Color m_StartColor = Color.white;
        readonly List<Particle> m_Particles = new List<Particle>();

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public float rotation { get; set; }
            public uint randomSeed { get; set; }
            public Color32 GetCurrentColor(ParticleSystem system) => startColor;
            public float GetCurrentSize(ParticleSystem system) => startSize;
        }
        public struct MainModule
        {
            readonly ParticleSystem m_PS;
            internal MainModule(ParticleSystem ps) { m_PS = ps; }
            public int maxParticles { get => m_PS.m_MaxParticles; set => m_PS.m_MaxParticles = value; }
            public float duration { get => m_PS.m_Duration; set => m_PS.m_Duration = value; }
            public bool loop { get => m_PS.m_Loop; set => m_PS.m_Loop = value; }
            public bool playOnAwake { get => m_PS.m_PlayOnAwake; set => m_PS.m_PlayOnAwake = value; }
            public ParticleSystemMinMaxCurve startLifetime { get => m_PS.m_StartLifetime; set => m_PS.m_StartLifetime = value.constant; }
            public ParticleSystemMinMaxCurve startSpeed { get => m_PS.m_StartSpeed; set => m_PS.m_StartSpeed = value.constant; }
            public ParticleSystemMinMaxCurve startSize { get => m_PS.m_StartSize; set => m_PS.m_StartSize = value.constant; }
            public ParticleSystemMinMaxCurve gravityModifier { get => m_PS.m_GravityModifier; set => m_PS.m_GravityModifier = value.constant; }
            public ParticleSystemMinMaxGradient startColor { get => m_PS.m_StartColor; set => m_PS.m_StartColor = value.color; }
            public float simulationSpeed { get => m_PS.m_SimulationSpeed; set => m_PS.m_SimulationSpeed = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem m_PS;
            internal EmissionModule(ParticleSystem ps) { m_PS = ps; }
            public bool enabled { get => m_PS.m_Emission; set => m_PS.m_Emission = value; }
            public ParticleSystemMinMaxCurve rateOverTime { get => m_PS.m_RateOverTime; set => m_PS.m_RateOverTime = value.constant; }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public bool isPlaying { get; private set; }
        public bool isStopped => !isPlaying;
        public bool isPaused { get; private set; }
        public bool isEmitting => isPlaying && m_Emission;
        public int particleCount => m_Particles.Count;
        public float time { get; set; }
        public void Play() => Play(true);
        public void Play(bool withChildren) { isPlaying = true; isPaused = false; }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_Particles.Clear(); }
        public void Pause() => isPaused = true;
        public void Clear() => m_Particles.Clear();
        public void Clear(bool withChildren) => m_Particles.Clear();
        public bool IsAlive() => isPlaying || m_Particles.Count > 0;
        public bool IsAlive(bool withChildren) => IsAlive();
        public void Emit(int count)
        {
            for (int i = 0; i < count && m_Particles.Count < m_MaxParticles; i++)
                m_Particles.Add(new Particle { position = transform.position, remainingLifetime = m_StartLifetime, startLifetime = m_StartLifetime, startColor = m_StartColor, startSize = m_StartSize });
        }
        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length);
        public int GetParticles(Particle[] particles, int size) { int n = Math.Min(size, m_Particles.Count); m_Particles.CopyTo(0, particles, 0, n); return n; }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);
        public void SetParticles(Particle[] particles, int size) { m_Particles.Clear(); m_Particles.AddRange(particles.Take(size)); }
        public void Simulate(float t) { }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }
    public class AnimationClip : Object
    {
        public float length { get; set; }
        public float frameRate { get; set; } = 60f;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> m_Params = new Dictionary<string, object>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        // Stand-in record of Play/SetTrigger calls, in order (the last state played is lastPlayedState).
        public string lastPlayedState { get; private set; }
        public static int StringToHash(string name) => Shader.PropertyToID("anim:" + name);
        static string Key(int id) => Shader.NameOf(id).StartsWith("anim:") ? Shader.NameOf(id).Substring(5) : "#" + id;
        public void SetBool(string name, bool value) => m_Params[name] = value;
        public void SetBool(int id, bool value) => SetBool(Key(id), value);
        public bool GetBool(string name) => m_Params.TryGetValue(name, out var v) && v is bool b && b;
        public bool GetBool(int id) => GetBool(Key(id));
        public void SetFloat(string name, float value) => m_Params[name] = value;
        public void SetFloat(int id, float value) => SetFloat(Key(id), value);
        public float GetFloat(string name) => m_Params.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Key(id));
        public void SetInteger(string name, int value) => m_Params[name] = value;
        public void SetInteger(int id, int value) => SetInteger(Key(id), value);
        public int GetInteger(string name) => m_Params.TryGetValue(name, out var v) && v is int i ? i : 0;
        public int GetInteger(int id) => GetInteger(Key(id));
        public void SetTrigger(string name) => m_Params[name] = true;
        public void SetTrigger(int id) => SetTrigger(Key(id));
        public void ResetTrigger(string name) => m_Params.Remove(name);
        public void ResetTrigger(int id) => ResetTrigger(Key(id));
        public void Play(string stateName) => lastPlayedState = stateName;
        public void Play(string stateName, int layer) => lastPlayedState = stateName;
        public void Play(string stateName, int layer, float normalizedTime) => lastPlayedState = stateName;
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => lastPlayedState = Key(stateNameHash);
        public void Rebind() { }
        public void Update(float deltaTime) { }
    }

    public struct SortingLayer
    {
        static readonly List<string> s_Names = new List<string> { "Default" };
        public int id { get; private set; }
        public string name => IDToName(id);
        public int value => GetLayerValueFromID(id);
        public static SortingLayer[] layers => s_Names.Select((n, i) => new SortingLayer { id = i }).ToArray();
        // Unknown names get the next layer (the game's own sorting layers exist by definition).
        public static int NameToID(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            int i = s_Names.IndexOf(name);
            if (i < 0) { s_Names.Add(name); i = s_Names.Count - 1; }
            return i;
        }
        public static string IDToName(int id) => id >= 0 && id < s_Names.Count ? s_Names[id] : "<unknown layer>";
        public static int GetLayerValueFromID(int id) => id;
        public static int GetLayerValueFromName(string name) => NameToID(name);
        public static bool IsValid(int id) => id >= 0 && id < s_Names.Count;
    }

    [Serializable]
    public struct LayerMask
    {
        static readonly string[] s_Names = new string[32];
        static LayerMask()
        {
            s_Names[0] = "Default"; s_Names[1] = "TransparentFX"; s_Names[2] = "Ignore Raycast"; s_Names[4] = "Water"; s_Names[5] = "UI";
        }
        [SerializeField] int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_Names[layer] ?? "" : "";
        // Unknown names get the next free user layer (from 8), so the game's own layers exist by definition.
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            int i = Array.IndexOf(s_Names, layerName);
            if (i >= 0) return i;
            for (i = 8; i < 32; i++) if (s_Names[i] == null) { s_Names[i] = layerName; return i; }
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }
}
