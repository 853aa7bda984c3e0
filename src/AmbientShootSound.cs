/*
 * Plays a random shot clip through one audio source after each random pause, looping from Start
 * until StopBattleSound ends the loop.
 */
using System.Collections;
using UnityEngine;

public class AmbientShootSound : MonoBehaviour
{
    [Header("Интервалы")]
    public float minDelay = 0.5f;
    public float maxDelay = 3f;

    public AudioClip[] shotSounds;
    public AudioSource source;
    private bool isActive = true;
    private void Start()
    {
        StartCoroutine(ShootingRoutine());
    }

    IEnumerator ShootingRoutine()
    {

        while (isActive)
        {
            
            // This is the float form of Random.Range, so with the default values each pause lies
            // between 0.5 and 3 seconds.
            float delay = Random.Range(minDelay, maxDelay);
            yield return new WaitForSeconds(delay);

            // C звуковыми клипами
            if (shotSounds.Length > 0)
            {
                // The integer form of Random.Range excludes its upper bound, so the index always
                // stays inside the array.
                AudioClip clip = shotSounds[Random.Range(0, shotSounds.Length)];
                source.PlayOneShot(clip);
            }
        }
    }
    public void StopBattleSound()
    {
        isActive = false;
        StopAllCoroutines();
        source.Stop();
        return;
    }
}
