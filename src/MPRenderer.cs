using System.Collections.Generic;
using UnityEngine;

public class MPRenderer : MonoBehaviour
{
    public static MPRenderer instance;

    public GameObject PlayerPrefab;
    public Dictionary<string, GameObject> Players = new();
    private Dictionary<string, MPData> data = new();

    public static int ClientCount { get { return instance.Players.Count; } }

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// The first data for a client makes its remote player; new data shows a hidden one again.
    /// One-shot flags not yet drawn are kept, so a frame that takes several packets plays each.
    /// </summary>
    public static void WriteData(string clientId, MPData mpData)
    {
        if (!instance.Players.TryGetValue(clientId, out GameObject player))
        {
            player = Instantiate(instance.PlayerPrefab);
            player.transform.position = mpData.position;
            instance.Players[clientId] = player;
        }
        player.SetActive(true);

        if (instance.data.TryGetValue(clientId, out MPData last))
        {
            mpData.landed |= last.landed;
            mpData.emoted |= last.emoted;
            mpData.jumped |= last.jumped;
        }
        mpData.lastPosition = player.transform.position;
        mpData.creationTime = Time.realtimeSinceStartup;
        instance.data[clientId] = mpData;
    }

    public static void RemoveClient(string clientId)
    {
        if (instance.Players.Remove(clientId, out GameObject player))
            Destroy(player);
        instance.data.Remove(clientId);
    }

    public static void KillPlayer(string clientId, float x, float y, bool playSound)
    {
        GameObject player = instance.Players[clientId];
        player.transform.position = new Vector2(x, y);
        if (playSound)
            player.GetComponent<MPSFX>().PlaySoundId(3);
        player.SetActive(false);

        var effect = Instantiate(GameManager.instance.Effects[0]);
        effect.transform.position = player.transform.position;
        Destroy(effect, 2f);
    }

    private void Update()
    {
        foreach (var (clientId, player) in Players)
        {
            // A dead one stays where it died until new data shows it again.
            if (!player.activeSelf)
                continue;

            // Moves from the last drawn place to the sent one over one send interval.
            MPData d = data[clientId];
            float t = Mathf.Clamp((Time.realtimeSinceStartup - d.creationTime) * Multiplayer.UpdateRate, 0f, 1f);
            player.transform.position = d.lastPosition + (d.position - d.lastPosition) * t;

            float walk = d.position.x - d.lastPosition.x;
            player.GetComponent<PlayerAnimator>().Render(d.airborne, d.landed, d.velocityY, d.emoted, walk > 0f ? 1f : walk < 0f ? -1f : 0f, true, d.jumped, clientId);
            d.landed = d.emoted = d.jumped = false;
            data[clientId] = d;
        }
    }
}
