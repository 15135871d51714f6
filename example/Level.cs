/*
 * Builds the scene the game's scripts run in, starting from an empty engine scene. Scenery is
 * collider boxes sized by scale, and templates sit under an inactive root for other code to copy.
 * Each script is added with its references filled in, and its Awake runs as it is added, so static
 * instances point at this level's objects. The public fields give the host and the tests the parts
 * they drive or read.
 */
using System.Linq;
using TMPro;
using UnityEngine;

/// <summary>
/// The level that the scripts expect, laid out as the engine's scene would hold it, with blank
/// placeholder sprites and events wired as the inspector would. The example plays it and the
/// tests use it.
/// </summary>
public class Level
{
    public static readonly Vector2 Spawn = new(0f, 2f);

    public readonly PlayerScript Player;
    public readonly CameraManager Camera;
    public readonly Fadeout Fadeout;
    public readonly Messagebox Messagebox;
    public readonly TriggerObject SignTrigger;
    public readonly Multiplayer Multiplayer;
    public readonly MPRenderer Renderer;

    public Level()
    {
        // Empties the scene's objects, coroutines and pending destroys, so the casts and frames of
        // a new level never see an older level's objects.
        Engine.Clear();
        // The floor's top is at y = 0 from x = -6 to 6; a pit lies beyond its right end.
        Box("Floor", "Raycastable", 0f, -0.5f, 12f, 1f);
        // The wall spans x from -7 to -6 and y from -1 to 4, closing off the floor's left end.
        Box("Wall", "Raycastable", -6.5f, 1.5f, 1f, 5f);
        // Centred at y 0.25 with height 0.5, the spike stands on the floor's top from x 3.75 to
        // 4.25.
        Box("Spike", "Instakill Objects", 4f, 0.25f, 0.5f, 0.5f);
        GameObject sign = Box("Sign", "Trigger", -3f, 0.5f, 1f, 1f);
        Sign signScript = sign.AddComponent<Sign>();
        signScript.Label = "Welcome! Mind the spike.";
        SignTrigger = sign.AddComponent<TriggerObject>();
        // AddComponent has already created the empty hover events, so listeners can be added
        // straight away.
        SignTrigger.OnHoverBegin.AddListener(signScript.HoverStarted);
        SignTrigger.OnHoverEnd.AddListener(signScript.HoverEnded);

        // Prefabs are templates: under an inactive root the frame loop does not run them.
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        GameObject effect = Child(prefabs, "Death Effect");
        effect.AddComponent<SpriteRenderer>().sprite = new Sprite { name = "Blank" };
        // MPRenderer.KillPlayer copies Effects[0] to the place where a remote player died.
        new GameObject("Game Manager").AddComponent<GameManager>().Effects = new[] { effect };

        var player = new GameObject("Player");
        player.transform.position = Spawn;
        // With the collider's unit size, this scale makes the player a 0.5 box, so at spawn its
        // bottom is 1.75 above the floor and it starts in the air.
        player.transform.localScale = new Vector3(0.5f, 0.5f, 1f);
        player.AddComponent<BoxCollider2D>();
        Player = player.AddComponent<PlayerScript>();
        Player.animator = Body(player, out Player.Effects);

        GameObject remote = Child(prefabs, "Remote Player");
        remote.transform.localScale = player.transform.localScale;
        // The sounds go into MPSFX in the order jump, land, fall, hazard, so KillPlayer's sound id
        // 3 is the hazard sound. Instantiate points these references at the copy's own children.
        Body(remote, out remote.AddComponent<MPSFX>().Sounds).MPUsername = Child(remote, "Name Tag").AddComponent<TextMeshProUGUI>();

        var camera = new GameObject("Camera");
        // CameraManager keeps its own z, so the camera stays at -10 while it follows on x and y.
        camera.transform.position = new Vector3(0f, 0f, -10f);
        Camera = camera.AddComponent<CameraManager>();

        var box = new GameObject("Message Box");
        // Screen prints the box's text only while this object is active.
        box.SetActive(false);
        Messagebox = new GameObject("Canvas").AddComponent<Messagebox>();
        Messagebox.Text = box.AddComponent<TextMeshProUGUI>();

        var cover = new GameObject("Fade Cover");
        Fadeout = cover.AddComponent<Fadeout>();
        Fadeout.Cover = cover.AddComponent<SpriteRenderer>();
        // An alpha of zero leaves the cover clear until a fade runs.
        Fadeout.Cover.color = new Color(0f, 0f, 0f, 0f);
        Fadeout.SpawnPoint = Spawn;

        var network = new GameObject("Multiplayer");
        Multiplayer = network.AddComponent<Multiplayer>();
        Multiplayer.dbg = network.AddComponent<TextMeshProUGUI>();
        Renderer = network.AddComponent<MPRenderer>();
        Renderer.PlayerPrefab = remote;
    }

    static GameObject Box(string name, string layer, float x, float y, float width, float height)
    {
        var box = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
        box.transform.position = new Vector2(x, y);
        box.transform.localScale = new Vector3(width, height, 1f);
        box.AddComponent<BoxCollider2D>();
        return box;
    }

    static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.parent = parent.transform;
        return child;
    }

    /// <summary>A player's body with its four outlines, its face with the four faces, and its four sounds.</summary>
    static PlayerAnimator Body(GameObject player, out AudioSource[] sounds)
    {
        var animator = player.AddComponent<PlayerAnimator>();
        animator.PlayerBody = Child(player, "Body").transform;
        animator.PlayerOutlines = Enumerable.Range(0, 4).Select(i => Child(animator.PlayerBody.gameObject, "Outline").transform).ToArray();
        animator.PlayerFace = Child(player, "Face").AddComponent<SpriteRenderer>();
        animator.PlayerFaces = new[] { "walking", "rising", "falling", "emote" }.Select(n => new Sprite { name = n }).ToArray();
        // The face starts on the first sprite, "walking".
        animator.PlayerFace.sprite = animator.PlayerFaces[0];
        // AudioSource.Play prints the name of the object it sits on, so each sound reads as, for
        // example, "Sound: Player jump".
        sounds = new[] { "jump", "land", "fall", "hazard" }.Select(n => Child(player, player.name + " " + n).AddComponent<AudioSource>()).ToArray();
        return animator;
    }
}
