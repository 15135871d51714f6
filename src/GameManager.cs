/*
 * Shares its effect prefabs through a static instance that Awake sets.
 */
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;

    // 0 = Death effect
    public GameObject[] Effects;

    private void Awake()
    {
        instance = this;
    }
}
