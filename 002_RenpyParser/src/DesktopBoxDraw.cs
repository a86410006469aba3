/*
 * Draws a rubber-band selection box on a desktop-style canvas while the left mouse button is
 * dragged. A press records the screen position and moves the box (the first child) to the point
 * under the cursor. Starting a drag shows the box and reports the drag to UnlockSystem. Each drag
 * event sizes the box from the screen-space distance to the start point. Ending the drag hides the
 * box again.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DesktopBoxDraw : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerDownHandler
{
    Vector2 m_StartDragPosition;
    RectTransform m_DesktopBoxRectTransform;
    RectTransform m_CanvasRectTransform;

    /// <summary>
    /// Start requires a first child with a RectTransform. The box starts hidden, so it only appears
    /// during a drag.
    /// </summary>
    void Start()
    {
        m_DesktopBoxRectTransform = transform.GetChild(0).GetComponent<RectTransform>();
        m_CanvasRectTransform = GetComponent<RectTransform>();
        m_DesktopBoxRectTransform.gameObject.SetActive(false);
    }

    public void OnPointerDown(PointerEventData data)
    {
        if (data.button != PointerEventData.InputButton.Left)
            return;

        // The start position is kept in screen pixels, and OnDrag measures the drag in the same
        // units before converting to canvas units.
        m_StartDragPosition = Input.mousePosition;
        Vector3 pos;
        RectTransformUtility.ScreenPointToWorldPointInRectangle(m_CanvasRectTransform, Input.mousePosition, GetComponentInParent<Canvas>().worldCamera, out pos);
        m_DesktopBoxRectTransform.position = pos;
    }

    public void OnBeginDrag(PointerEventData data)
    {
        if (data.button != PointerEventData.InputButton.Left)
            return;

        m_DesktopBoxRectTransform.gameObject.SetActive(true);

        UnlockSystem.Instance.IncrementDesktopBoxDrawCount();
    }

    public void OnDrag(PointerEventData data)
    {
        if (data.button != PointerEventData.InputButton.Left)
            return;

        Vector3 pos;
        RectTransformUtility.ScreenPointToWorldPointInRectangle(m_CanvasRectTransform, Input.mousePosition, GetComponentInParent<Canvas>().worldCamera, out pos);

        Vector2 diff = (Vector2)Input.mousePosition - m_StartDragPosition;
        // The pixel delta is scaled to canvas units. For example, on a 1920-pixel-wide screen with
        // a 1280-unit canvas, a -300 pixel drag becomes -200. The vertical range also includes the
        // canvas offsetMin.y.
        diff = new Vector2(Map(diff.x, 0, Screen.width, 0, m_CanvasRectTransform.rect.width),
            Map(diff.y, 0, Screen.height, 0, m_CanvasRectTransform.rect.height + m_CanvasRectTransform.offsetMin.y));
        // The pivot flips to the far edge when the drag goes left or down. With the example above,
        // pivot x is 1 and width is 200, so the box grows leftwards from the anchor.
        m_DesktopBoxRectTransform.pivot = new Vector2(diff.x < 0 ? 1 : 0, diff.y < 0 ? 1 : 0);
        m_DesktopBoxRectTransform.sizeDelta = new Vector2(Mathf.Abs(diff.x), Mathf.Abs(diff.y));
    }

    /// <summary>
    /// Unlike the other handlers, this one does not check which button is held, so any drag end
    /// hides the box.
    /// </summary>
    public void OnEndDrag(PointerEventData eventData)
    {
        m_DesktopBoxRectTransform.gameObject.SetActive(false);
    }

    /// <summary>
    /// Linear remap from one range onto another. With both minimums at 0 it reduces to value * max2
    /// / max1.
    /// </summary>
    float Map(float value, float min1, float max1, float min2, float max2)
    {
        return (value - min1) / (max1 - min1) * (max2 - min2) + min2;
    }

    void Update()
    {
    }
}
