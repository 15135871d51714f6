/*
 * Moves the local player each frame from raw horizontal input and its own gravity, resolving
 * floors and walls with short raycasts on the "Raycastable" layer. It sets one-frame landed,
 * jumped and emoted flags that Multiplayer sends and clears, and it passes the frame's state to
 * PlayerAnimator. Falling below y -10 or touching "Instakill Objects" sets dying and starts a
 * fade. Overlap with the "Trigger" layer drives TriggerObject hover signals. While lockup is set,
 * only the camera target is updated.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PlayerScript : MonoBehaviour
{
    public float Gravity = 9.81f, WalkSpeed = 8f, JumpPower = 5f, CoyoteTime = 0.1f;
    [HideInInspector]
    public Vector2 velocity = Vector2.zero;
    [HideInInspector]
    public bool Airborne = true;
    List<TriggerObject> lastHoveredTriggers = new List<TriggerObject>();
    /// <summary>
    /// Starts true, so no coyote jump is possible before the first landing.
    /// </summary>
    bool CoyoteUsed = true;
    /// <summary>
    /// Bottom corners as multiples of half the collider size. For a 1×1 collider the rays start at
    /// (±0.245, -0.25) from the centre.
    /// </summary>
    private Vector2[] raycastLocations = new Vector2[]
    {
        new Vector2(-0.49f,-0.5f),
        new Vector2(0.49f,-0.5f)
    };
    BoxCollider2D self;
    public PlayerAnimator animator;

    public static PlayerScript instance;

    public bool hasLanded = false;
    public bool hasEmoted = false;
    public bool hasJumped = false;

    public bool dying = false;
    public bool shouldPlayDeathSound = false;

    public bool lockup = false;

    public AudioSource[] Effects;

    float CoyoteTick = 0;

    private void Start()
    {
        self = transform.GetComponent<BoxCollider2D>();
        instance = this;
    }

    /// <summary>
    /// A RaycastHit2D that missed has a zero point, so a 0 is treated as no hit and the other value
    /// wins.
    /// </summary>
    float findMin(float i1, float i2)
    {
        if (i1 == 0f)
            return i2;
        if (i2 == 0f)
            return i1;
        if (i1 < i2)
            return i1;
        return i2;

    }

    float findMax(float i1, float i2)
    {
        if (i1 == 0f)
            return i2;
        if (i2 == 0f)
            return i1;
        if (i1 > i2)
            return i1;
        return i2;
    }
    
    // Update is called once per frame
    void Update()
    {
        if (!lockup)
        {
            Vector2 position = transform.position;
            bool finallanded = false;

            // Player movement
            float WAxis = Input.GetAxisRaw("Horizontal"); // acquiring this early. allows us to easily add this to PlayerAnimator for the next few lines

            // Horizontal speed is taken straight from input with no acceleration, and vertical
            // speed is zero while grounded.
            velocity = new(WAxis * WalkSpeed, Airborne ? velocity.y - (Gravity * Time.deltaTime) : 0f);

            // The floor is searched only while falling; in every other case isGrounded decides
            // whether the ground has gone.
            if (Airborne && velocity.y < 0f)
            {
                // Floor Check

                var floorResult = smartFindFloor(position);
                if (floorResult.HasValue)
                {
                    PlaySoundPitched(Effects[1], 0.1f);
                    RaycastHit2D floorFind = floorResult.Value;
                    Airborne = false;
                    finallanded = true;
                    CoyoteUsed = false;
                    CoyoteTick = Time.realtimeSinceStartup;
                    hasLanded = true;

                    velocity = new(velocity.x, 0f); // Reset velocity

                    // Account for the floor hit
                    position += new Vector2(0, floorFind.point.y - position.y + self.size.y / 4f);
                }
            }
            else if (!isGrounded(position))
            {
                Airborne = true;
            }

            if (!Airborne)
            {
                // Refreshed every grounded frame, so after walking off a ledge a jump stays
                // allowed for CoyoteTime seconds unless it was already used.
                CoyoteTick = Time.realtimeSinceStartup;
            }

            // && binds tighter than ||, so Jump must be held in both cases. Because the landing
            // above clears Airborne, holding Jump jumps again on the landing frame.
            if ((Airborne == false || Time.realtimeSinceStartup - CoyoteTime < CoyoteTick && !CoyoteUsed) && Input.GetButton("Jump"))
            {
                PlaySoundPitched(Effects[0], 0.1f);

                hasJumped = true;
                Airborne = true;
                CoyoteUsed = true;
                // Replaces the vertical velocity with JumpPower, whatever it was.
                velocity += new Vector2(0f, -velocity.y + JumpPower);
            }

            // Actual position modification
            position += new Vector2(0, velocity.y) * Time.deltaTime;

            if (velocity.magnitude > 0f)
            {
                if (velocity.x < 0f) // going left
                {
                    // LEFT

                    // horizontal collision
                    RaycastHit2D FindLeftwall = Physics2D.Raycast(position - new Vector2(0.25f, 0.24f), new Vector2(-1f, 0f), Mathf.Abs(velocity.x * Time.deltaTime), LayerMask.GetMask("Raycastable"));
                    RaycastHit2D FindLeftwall2 = Physics2D.Raycast(position - new Vector2(0.25f, -0.24f), new Vector2(-1f, 0f), Mathf.Abs(velocity.x * Time.deltaTime), LayerMask.GetMask("Raycastable"));

                    if (FindLeftwall.collider != null || FindLeftwall2.collider != null)
                    {
                        // Account for the left wall hit
                        position = new Vector2(findMax(FindLeftwall.point.x, FindLeftwall2.point.x) + 0.25f, position.y);
                    }
                    else
                    {
                        position += new Vector2(velocity.x, 0f) * Time.deltaTime;
                    }
                }
                else // going right
                {
                    // RIGHT

                    RaycastHit2D FindRwall = Physics2D.Raycast(position + new Vector2(0.25f, 0.24f), new Vector2(1f, 0f), Mathf.Abs(velocity.x * Time.deltaTime), LayerMask.GetMask("Raycastable"));
                    RaycastHit2D FindRwall2 = Physics2D.Raycast(position + new Vector2(0.25f, -0.24f), new Vector2(1f, 0f), Mathf.Abs(velocity.x * Time.deltaTime), LayerMask.GetMask("Raycastable"));

                    if (FindRwall.collider != null || FindRwall2.collider != null)
                    {
                        // The nearer hit going right is the smaller x, and the player is placed
                        // 0.25 to its left.
                        position = new Vector2(findMin(FindRwall.point.x, FindRwall2.point.x) - 0.25f, position.y);
                    }
                    else
                    {
                        position += new Vector2(velocity.x, 0f) * Time.deltaTime;
                    }
                }
            }

            transform.position = position;
            CameraManager.instance.targetPosition = transform.position;

            bool isEmoting = Input.GetKeyDown(KeyCode.G); 

            if (isEmoting)
            {
                hasEmoted = true;
            }


            // The emote is passed only on the frame G goes down, while hasEmoted stays set until
            // the next state packet clears it.
            animator.Render(Airborne, finallanded, velocity.y, isEmoting, WAxis);

            if (!dying)
            {

                // This death sets no lockup, so movement continues during the fade, and the
                // death-sound flag sent to others is false.
                if (transform.position.y < -10)
                {
                    dying = true;
                    shouldPlayDeathSound = false;
                    PlaySound(Effects[2]);
                    StartCoroutine(Fadeout.AnimateFadeout(false));
                }
                else
                {
                    RaycastHit2D instantkill = BoxCheckLayer("Instakill Objects");
                    if (instantkill.collider != null)
                    {
                        // From the next frame lockup stops all movement and checks; the effect
                        // spawns at this frame's position.
                        lockup = true;
                        dying = true;
                        shouldPlayDeathSound = true;
                        CameraManager.instance.ApplyShake(0.75f);
                        PlaySound(Effects[3]);
                        SpawnEffect(0, 2f, position);
                        animator.SetVisibleState(false);
                        StartCoroutine(Fadeout.AnimateFadeout(false));
                    }

                    // Every overlapped trigger gets HoverSignal each frame, and one overlapped
                    // last frame but not now gets EndHover.
                    RaycastHit2D[] TriggerHits = BoxCheckLayerAll("Trigger");

                    List<TriggerObject> triggers = new List<TriggerObject>();

                    // find triggers
                    foreach (RaycastHit2D hit in TriggerHits)
                    {
                        if (hit.collider != null)
                        {
                            TriggerObject thisObject = hit.transform.GetComponent<TriggerObject>();
                            thisObject.HoverSignal();
                            triggers.Add(thisObject);
                        }
                    }

                    // end triggers
                    foreach (TriggerObject trigger in lastHoveredTriggers)
                    {
                        if (!triggers.Contains(trigger))
                        {
                            trigger.EndHover();
                        }
                    }

                    lastHoveredTriggers = triggers;
                }
            }
        }
        CameraManager.instance.targetPosition = transform.position;
    }

    private RaycastHit2D BoxCheckLayer(string name)
    {
        // A zero direction and distance make this an overlap test at the current position with a
        // box half the collider's size.
        return Physics2D.BoxCast(transform.position, self.size/2f, 0f, Vector2.zero, 0f, LayerMask.GetMask(name));
    }

    private RaycastHit2D[] BoxCheckLayerAll(string name)
    {
        return Physics2D.BoxCastAll(transform.position, self.size/2f, 0f, Vector2.zero, 0f, LayerMask.GetMask(name));
    }

    private RaycastHit2D? smartFindFloor(Vector2 pos)
    {
        // The ray covers only this frame's vertical step, so a farther floor is found on a later
        // frame; the first corner that hits wins.
        var direction = new Vector2(0, velocity.y * Time.deltaTime);


        foreach (Vector2 point in raycastLocations ) // MARK: this allows us to have - and + raycasting
        {
            RaycastHit2D FindFloor = Physics2D.Raycast(pos + (self.size / 2f * point), direction, Mathf.Abs(direction.y), LayerMask.GetMask("Raycastable"));

            if (FindFloor.collider != null)
            {
                return FindFloor;
            }
        }
        return null;
    }

    private bool isGrounded(Vector2 pos)
    {
        var rayDir = new Vector2(0,0.1f);
        // Grounded Check (since no footstep sounds)

        foreach (Vector2 point in raycastLocations)
        {
            // Grounded when either corner ray, 0.1 long along rayDir, hits the Raycastable layer.
            RaycastHit2D FindFloor = Physics2D.Raycast(pos + (self.size / 2f * point), rayDir, 0.1f, LayerMask.GetMask("Raycastable"));

            if (FindFloor.collider != null)
            {
                return true;
            }
        }
        return false;
    }

    void PlaySoundPitched(AudioSource aud, float range)
    {
        // A range of 0.1 gives a pitch between 0.9 and 1.1.
        aud.pitch = 1f + Random.Range(-range, range);
        aud.Play();
    }

    void PlaySound(AudioSource aud)
    {
        aud.pitch = 1f;
        aud.Play();
    }

    void SpawnEffect(int id, float lifetime, Vector2 position) // MARK: Effect Registration
    {
        // The prefab is chosen by index from GameManager.Effects, and the copy is destroyed after
        // lifetime seconds.
        var effect = Instantiate(GameManager.instance.Effects[id]);
        effect.transform.position = position;
        Destroy(effect, lifetime);
    }
}
