using UnityEngine;

public class CameraManager : MonoBehaviour
{
    public static CameraManager instance;

    public Vector2 targetPosition;
    public float ShakeFade = 1.5f;

    private float shake = 0f;

    private void Awake()
    {
        instance = this;
    }

    public void ApplyShake(float amount)
    {
        shake = amount;
    }

    private void LateUpdate()
    {
        // Follows the target on x and y, keeping its own z, offset by a shake that fades out by
        // ShakeFade per second.
        transform.position = new Vector3(targetPosition.x + Random.Range(-shake, shake), targetPosition.y + Random.Range(-shake, shake), transform.position.z);
        shake = Mathf.Clamp(shake - ShakeFade * Time.deltaTime, 0f, shake);
    }
}
