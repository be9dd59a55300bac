// Stand-in for the game's SpiderHandler and WaterPusher (Assembly-CSharp): a wall-burrowing creature that damages blocks and pulls items, and a water stream that pushes bodies.
using UnityEngine;

public partial class SpiderHandler : MonoBehaviour
{
    public bool burrowWalls;
    public float biteCoolToSet = 1f;
    public float burrowWallDamage = 1f;
    private float biteCooldown;

    private void Update()
    {
        biteCooldown = Mathf.Max(0f, biteCooldown - Time.deltaTime);
    }

    private void OnCollisionEnter2D(Collision2D collision)
    {
        CheckForBlockDamage(collision);
    }

    /// <summary>Burrowing creatures break the block they hit and destroy an item they run into.</summary>
    private void CheckForBlockDamage(Collision2D collision)
    {
        if (!burrowWalls || biteCooldown > 0f) return;
        biteCooldown = biteCoolToSet;
        WorldGeneration.world.DamageBlock(
            WorldGeneration.world.WorldToBlockPos(collision.GetContact(0).point - collision.GetContact(0).normal * 0.5f),
            burrowWallDamage, true, false, true);
        if (collision.gameObject.TryGetComponent(out BuildingEntity entity) && !entity.animal)
            entity.health -= burrowWallDamage;
        if (collision.gameObject.TryGetComponent(out Item item))
            Destroy(item.gameObject);
    }
}

public partial class WaterPusher : MonoBehaviour
{
    public Vector2 direction = Vector2.right;
    private static float desiredSpeed = 15f;

    /// <summary>Sets the velocity of what is in the stream to the stream's speed.</summary>
    private void OnTriggerStay2D(Collider2D collision)
    {
        if (collision.attachedRigidbody == null) return;
        collision.attachedRigidbody.velocity = direction * desiredSpeed;
    }
}
