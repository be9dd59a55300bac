// Stand-in for the game's JumpPadScript and SoundCannon (Assembly-CSharp): a jump pad that flashes its light on launch, and a sound cannon that charges, fires and is spent.
using UnityEngine;
using UnityEngine.Rendering.Universal;

public partial class JumpPadScript : MonoBehaviour
{
    public bool disabled;
    public float launchForce = 20f;
    private Light2D light;
    private float cooldown;

    private void Start()
    {
        light = GetComponent<Light2D>();
        if (light != null) light.intensity = 0.2f;
    }

    /// <summary>Launches what lands on it (not a body) and flashes its light.</summary>
    private void OnCollisionEnter2D(Collision2D collision)
    {
        if (disabled || cooldown > 0f || collision.rigidbody == null || collision.rigidbody.isKinematic) return;
        if (collision.gameObject.GetComponent<Body>() != null) return;
        collision.rigidbody.velocity = Vector2.up * launchForce;
        cooldown = 1f;
        if (light != null) light.intensity = 1f;
    }

    private void Update()
    {
        cooldown = Mathf.Max(0f, cooldown - Time.deltaTime);
    }
}

public partial class SoundCannon : MonoBehaviour
{
    public float chargeTime = 3f;
    public float range = 20f;
    private bool charging;
    private bool spent;
    private float chargeTimer;

    /// <summary>Starts charging when the player is in range, fires once charged, then stays spent.</summary>
    private void Update()
    {
        if (spent) return;
        Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (!charging && body != null && Vector2.Distance(body.transform.position, transform.position) <= range)
            charging = true;
        if (!charging) return;
        chargeTimer += Time.deltaTime;
        if (chargeTimer < chargeTime) return;
        charging = false;
        spent = true;
        if (PlayerCamera.main != null) PlayerCamera.main.bonusAbber += 2f;
    }
}
