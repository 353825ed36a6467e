/*
 * Shows a custom software-rendered cursor texture while the pointer hovers this element, and
 * restores the system default on pointer exit or when the component is disabled.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class PointerBehavior : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Texture2D cursorPointer;

    public void OnDisable()
    {
        Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }

    public void OnPointerEnter(PointerEventData pointerEventData)
    {
        Cursor.SetCursor(cursorPointer, Vector2.zero, CursorMode.ForceSoftware);
    }

    public void OnPointerExit(PointerEventData pointerEventData)
    {
        Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
    }
}
