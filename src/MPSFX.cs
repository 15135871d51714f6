using UnityEngine;

public class MPSFX : MonoBehaviour
{
    // Same order as PlayerScript.Effects: 0 = jump, 1 = land, 2 = fall, 3 = hazard
    public AudioSource[] Sounds;

    public void PlaySoundId(int id)
    {
        Sounds[id].Play();
    }
}
