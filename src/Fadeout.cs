using System.Collections;
using UnityEngine;

public class Fadeout : MonoBehaviour
{
    public static Fadeout instance;

    public SpriteRenderer Cover;
    public Vector2 SpawnPoint;
    public float FadeTime = 0.5f;

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Fades the full-screen cover to black, or back from black when fadeIn is set. After a fade
    /// to black the player is put back at the spawn point and the cover fades back in.
    /// </summary>
    public static IEnumerator AnimateFadeout(bool fadeIn)
    {
        for (float t = 0f; t < 1f; t += Time.deltaTime / instance.FadeTime)
        {
            instance.Cover.color = new Color(0f, 0f, 0f, fadeIn ? 1f - t : t);
            yield return null;
        }
        instance.Cover.color = new Color(0f, 0f, 0f, fadeIn ? 0f : 1f);

        if (!fadeIn)
        {
            PlayerScript player = PlayerScript.instance;
            player.transform.position = instance.SpawnPoint;
            player.velocity = Vector2.zero;
            player.dying = false;
            player.lockup = false;
            player.animator.SetVisibleState(true);
            instance.StartCoroutine(AnimateFadeout(true));
        }
    }
}
