// Stand-in for the game's BleedParticle (Assembly-CSharp): a blood or vomit particle emitter that leaves decals where particles land.
using UnityEngine;

public partial class BleedParticle : MonoBehaviour
{
    public bool vomit;
    public GameObject wallBleedPrefab;
    public GameObject groundBleedPrefab;
    private int every;
    private ParticleSystem part;
    private GameObject wallBleed;
    private GameObject groundBleed;
    private ParticleSystem.Particle[] particles;

    private void Start()
    {
        every = 3;
        part = GetComponent<ParticleSystem>();
        wallBleed = wallBleedPrefab;
        groundBleed = groundBleedPrefab;
        particles = new ParticleSystem.Particle[part != null ? part.main.maxParticles : 0];
    }
}
