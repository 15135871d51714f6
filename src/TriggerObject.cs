/*
 * Turns PlayerScript's per-frame HoverSignal calls into three events: OnHoverBegin on the first
 * call, Hovering on each later one, and OnHoverEnd once when EndHover is called while hovered.
 */
using UnityEngine;
using UnityEngine.Events;

public class TriggerObject : MonoBehaviour
{
    [HideInInspector]
    bool IsHovered = false;

    public UnityEvent<TriggerObject> OnHoverBegin, OnHoverEnd, Hovering;

    public void HoverSignal()
    {
        if (IsHovered)
        {
            Hovering.Invoke(this);
        }
        else
        {
            OnHoverBegin.Invoke(this);
            IsHovered = true;
        }
    }

    public void EndHover()
    {
        if (IsHovered)
        {
            IsHovered = false;
            OnHoverEnd.Invoke(this);
        }
    }
}
