/*
 * Plain value record of one remote player's position, vertical speed and one-frame animation
 * flags.
 */
using UnityEngine;

public struct MPData
{
    public Vector2 position, lastPosition;
    public float creationTime, velocityY;
    public bool airborne, landed, emoted, jumped;
}
