/*
 * Shows its label in the shared message box on each hover start, and hides the box only once every
 * hover that started has ended.
 */
using UnityEngine;

public class Sign : MonoBehaviour
{
    [TextArea(15, 15)]
    public string Label;

    private int hoverCounter = 0;
    public void HoverStarted(TriggerObject obj)
    {
        hoverCounter++;
        Messagebox.instance.Display(obj.transform.position, Label);
    }

    public void HoverEnded(TriggerObject obj)
    {
        hoverCounter--;
        if (hoverCounter == 0)
            Messagebox.instance.EndHover();
    }
}
