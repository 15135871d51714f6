/*
 * Shows one text label at a given point plus Offset, and hides it again; Awake stores the instance
 * statically so any caller reaches the one box.
 */
using TMPro;
using UnityEngine;

public class Messagebox : MonoBehaviour
{
    public static Messagebox instance;

    public TextMeshProUGUI Text;
    public Vector2 Offset = new(0f, 1.5f);

    private void Awake()
    {
        instance = this;
    }

    public void Display(Vector2 position, string message)
    {
        Text.text = message;
        Text.transform.position = position + Offset;
        Text.gameObject.SetActive(true);
    }

    public void EndHover()
    {
        Text.gameObject.SetActive(false);
    }
}
