// Stand-in for the game's Vomiter (Assembly-CSharp): a vomit runs as a coroutine that spawns vomit particles and costs the body food and water.
using System.Collections;
using UnityEngine;

public partial class Vomiter : MonoBehaviour
{
    public float badLookAmount;
    public GameObject vomitParticlePrefab;
    private bool vomiting;
    private float vomitPower;

    public void Vomit()
    {
        if (vomiting)
        {
            vomitPower += 1f / (vomitPower + 1f);
            return;
        }
        vomiting = true;
        StartCoroutine(DoVomit(false));
    }

    public void VomitBlood()
    {
        StartCoroutine(DoVomit(true));
    }

    private IEnumerator DoVomit(bool blood)
    {
        Body body = GetComponent<Body>();
        Talker talker = body != null ? body.talker : null;
        if (talker != null)
        {
            if (blood) talker.VomitBlood();
            else talker.Vomit();
        }
        if (vomitParticlePrefab != null)
            Instantiate(vomitParticlePrefab, transform.position, Quaternion.identity).SetActive(true);
        float timer = 0f;
        while (timer < 1f)
        {
            timer += Time.deltaTime;
            badLookAmount = timer * 0.4f;
            yield return null;
        }
        if (body != null && body.alive)
        {
            body.hunger -= blood ? 0f : 17f + vomitPower * 5f;
            body.thirst -= blood ? 1f : 10f + vomitPower * 5f;
        }
        if (!blood)
        {
            vomiting = false;
            vomitPower = 0f;
        }
    }
}
