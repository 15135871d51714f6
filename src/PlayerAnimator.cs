/*
 * Turns one player's movement state into a face sprite, a squash-and-stretch scale and placed
 * outline bars each time Render is called. The body keeps its area: width x and height 1/x. With
 * multiplayer set, it also plays jump and land sounds through MPSFX and shows the name stored for
 * clientId in Multiplayer.clientNames.
 */
using TMPro;
using UnityEngine;

public class PlayerAnimator : MonoBehaviour
{
    public Transform PlayerBody;
    public SpriteRenderer PlayerFace;
    public Sprite[] PlayerFaces;
    public Transform[] PlayerOutlines;
    public TextMeshProUGUI MPUsername;

    /// <summary>
    /// lastLand starts far in the past so no landing stretch shows before the first landing.
    /// </summary>
    private float outlineConstant = 0.125f, squishAmount = 0.3f, landStretch = 0.25f, landAnimSpeed = 12f, lastLand = -100f;

    // 0 = Walking/grounded
    // 1 = Rising
    // 2 = Falling
    // 3 = Emote(:D)

    public void Render(bool airborne, bool landed, float velocityY, bool emoted, float WAxis, bool multiplayer = false, bool jumped = false, string clientId = "")
    {
        float landAmount = 0f;

        if (multiplayer)
        {
            if (jumped)
            {
                GetComponent<MPSFX>().PlaySoundId(0);
            }
            if (landed)
            {
                GetComponent<MPSFX>().PlaySoundId(1);
            }
            if (Multiplayer.clientNames.ContainsKey(clientId))
            {
                MPUsername.text = Multiplayer.clientNames[clientId];
            }
        }

        if (landed)
        {
            lastLand = Time.realtimeSinceStartup;
            PlayerFace.sprite = PlayerFaces[0];
        } 

        if (!airborne)
        {
            // f is the time since landing measured in animation lengths of 1/12 s. Example: 0.04 s
            // after landing f is 0.48, so landAmount is 0.25 × 0.52 = 0.13.
            float f = (Time.realtimeSinceStartup - lastLand) / (1f / landAnimSpeed);
            if (f < 1f)
            {
                landAmount = landStretch * Mathf.Clamp(1f-f,0f,1f);
            }
            if (emoted)
                PlayerFace.sprite = PlayerFaces[3];
            // This runs after the emote check, so walking input replaces the emote face.
            if (WAxis != 0f)
                PlayerFace.sprite = PlayerFaces[0];
        }
        else
        {
            if (velocityY > 0f)
            {
                PlayerFace.sprite = PlayerFaces[1];
            }
            else
            {
                PlayerFace.sprite = PlayerFaces[2];
            }
        }

        float x;
        if (airborne)
        {
            // 15/0.3 is 50, so a velocity of 10 gives x = 0.8 and y = 1.25. The clamp keeps x
            // between 0.7 and 1.1.
            x = 1f - Mathf.Clamp(velocityY / (15f / squishAmount), -0.1f, squishAmount);
        } 
        else
        {
            x = 1f + landAmount;
        }
        float y = 1f / x;

        float horizontalThickness = outlineConstant / y;
        float verticalThickness = outlineConstant / x;

        // Raising the body by half its extra height keeps its bottom edge at -0.5.
        PlayerBody.localPosition = new Vector2(0f, (y-1f)/2f);
        PlayerFace.transform.localPosition = PlayerBody.localPosition;
        PlayerBody.localScale = new Vector2(x, y);
        if (WAxis != 0f)
        {
            // The face flips by the sign of the input and keeps its last facing while the input is
            // zero.
            PlayerFace.transform.localScale = new Vector3(WAxis < 0f ? -2f : 2f, 2f, 2f);
        }

        // Index 0 is the top bar, 1 the left, 2 the bottom and 3 the right, so four outlines are
        // required. Each bar spans from its edge inward by its thickness; for 1 and 2 the negated
        // thickness mirrors it into the box.
        for (int i = 0; i < 4; i++)
        {
            Transform out_t = PlayerOutlines[i];
            bool horizontal = i%2 == 0;
            float thickness = horizontal ? horizontalThickness : verticalThickness;
            float offset = 0.5f;

            if (i%3 > 0)
            {
                thickness = -thickness;
                offset = -offset;
            }

            if (horizontal)
            {
                out_t.localPosition = new Vector3(0, offset - (thickness / 2), 0f);
                out_t.localScale = new Vector3(1, thickness, 1);
            } else
            {
                out_t.localPosition = new Vector3(offset - (thickness / 2), 0f, 0f);
                out_t.localScale = new Vector3(thickness, 1, 1);
            }
        }
    }

    public void SetVisibleState(bool visible)
    {
        PlayerBody.gameObject.SetActive(visible);
        PlayerFace.gameObject.SetActive(visible);
    }
}
