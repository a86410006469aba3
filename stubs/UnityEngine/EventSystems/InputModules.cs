// Stand-in for the Unity engine (not the real engine): BaseInput and the input modules reading the host-set Input state.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class BaseInput : UIBehaviour
    {
        public virtual bool mousePresent => Input.mousePresent;
        public virtual Vector2 mousePosition => Input.mousePosition;
        public virtual bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
        public virtual bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);
        public virtual bool GetMouseButton(int button) => Input.GetMouseButton(button);
        public virtual float GetAxisRaw(string axisName) => Input.GetAxisRaw(axisName);
        public virtual bool GetButtonDown(string buttonName) => Input.GetButtonDown(buttonName);
    }

    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour
    {
        EventSystem m_EventSystem;
        BaseInput m_DefaultInput;
        AxisEventData m_AxisEventData;
        BaseEventData m_BaseEventData;

        public BaseInput inputOverride { get; set; }

        public BaseInput input
        {
            get
            {
                if (inputOverride != null) return inputOverride;
                if (m_DefaultInput == null) m_DefaultInput = GetComponent<BaseInput>() ?? gameObject.AddComponent<BaseInput>();
                return m_DefaultInput;
            }
        }

        protected EventSystem eventSystem => m_EventSystem != null ? m_EventSystem : (m_EventSystem = GetComponent<EventSystem>());

        public abstract void Process();
        public virtual bool IsModuleSupported() => true;
        public virtual bool ShouldActivateModule() => enabled && gameObject.activeInHierarchy;
        public virtual void ActivateModule() { }
        public virtual void DeactivateModule() { }
        public virtual void UpdateModule() { }
        public virtual bool IsPointerOverGameObject(int pointerId) => false;

        protected static MoveDirection DetermineMoveDirection(float x, float y, float deadZone)
        {
            if (new Vector2(x, y).sqrMagnitude < deadZone * deadZone) return MoveDirection.None;
            if (Mathf.Abs(x) > Mathf.Abs(y)) return x > 0 ? MoveDirection.Right : MoveDirection.Left;
            return y > 0 ? MoveDirection.Up : MoveDirection.Down;
        }

        protected virtual AxisEventData GetAxisEventData(float x, float y, float moveDeadZone)
        {
            m_AxisEventData ??= new AxisEventData(eventSystem);
            m_AxisEventData.Reset();
            m_AxisEventData.moveVector = new Vector2(x, y);
            m_AxisEventData.moveDir = DetermineMoveDirection(x, y, moveDeadZone);
            return m_AxisEventData;
        }

        protected virtual BaseEventData GetBaseEventData()
        {
            m_BaseEventData ??= new BaseEventData(eventSystem);
            m_BaseEventData.Reset();
            return m_BaseEventData;
        }

        // Sends exit to the objects left (up to the common parent) and enter to the ones newly under the pointer.
        protected void HandlePointerExitAndEnter(PointerEventData data, GameObject newEnterTarget)
        {
            if (data.pointerEnter == newEnterTarget && newEnterTarget != null) return;
            var common = new HashSet<GameObject>();
            for (Transform t = newEnterTarget != null ? newEnterTarget.transform : null; t != null; t = t.parent) common.Add(t.gameObject);
            for (Transform t = data.pointerEnter != null ? data.pointerEnter.transform : null; t != null && !common.Contains(t.gameObject); t = t.parent)
            {
                ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerExitHandler);
                data.hovered.Remove(t.gameObject);
            }
            var old = new HashSet<GameObject>(data.hovered);
            data.pointerEnter = newEnterTarget;
            for (Transform t = newEnterTarget != null ? newEnterTarget.transform : null; t != null && !old.Contains(t.gameObject); t = t.parent)
            {
                ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerEnterHandler);
                data.hovered.Add(t.gameObject);
            }
        }
    }

    public abstract class PointerInputModule : BaseInputModule
    {
        PointerEventData m_Mouse;
        readonly List<RaycastResult> m_RaycastResults = new List<RaycastResult>();

        // The object that was under the pointer when this module last processed it.
        public override bool IsPointerOverGameObject(int pointerId) => m_Mouse != null && m_Mouse.pointerId == pointerId && m_Mouse.pointerEnter != null;

        // The left mouse button over EventSystem.pointerTarget: enter/exit, down/up/click, select, drag.
        protected void ProcessMouseEvent()
        {
            m_Mouse ??= new PointerEventData(eventSystem) { pointerId = -1, button = PointerEventData.InputButton.Left };
            PointerEventData d = m_Mouse;
            Vector2 pos = input.mousePosition;
            d.delta = pos - d.position;
            d.position = pos;
            eventSystem.RaycastAll(d, m_RaycastResults);
            d.pointerCurrentRaycast = m_RaycastResults.Count > 0 ? m_RaycastResults[0] : default;
            GameObject over = d.pointerCurrentRaycast.gameObject;
            HandlePointerExitAndEnter(d, over);

            // Only the left button is read and clickCount is always set to 1 here, whereas Unity's
            // module also handles the right and middle buttons and scrolling, counts double clicks
            // by time, and sends an initialize-potential-drag event on press.
            if (input.GetMouseButtonDown(0))
            {
                d.Reset();
                d.eligibleForClick = true;
                d.pressPosition = pos;
                if (ExecuteEvents.GetEventHandler<ISelectHandler>(over) != eventSystem.currentSelectedGameObject)
                    eventSystem.SetSelectedGameObject(null, d);
                d.pointerPress = ExecuteEvents.ExecuteHierarchy(over, d, ExecuteEvents.pointerDownHandler) ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                d.rawPointerPress = over;
                d.clickCount = 1;
                d.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
            }
            if (d.pointerDrag != null && input.GetMouseButton(0))
            {
                if (!d.dragging && (pos - d.pressPosition).sqrMagnitude >= eventSystem.pixelDragThreshold * eventSystem.pixelDragThreshold)
                {
                    ExecuteEvents.Execute(d.pointerDrag, d, ExecuteEvents.beginDragHandler);
                    d.dragging = true;
                }
                if (d.dragging && d.delta.sqrMagnitude > 0f) ExecuteEvents.Execute(d.pointerDrag, d, ExecuteEvents.dragHandler);
            }
            // No drop event is sent on release here, whereas Unity sends one to the object under
            // the pointer when a drag ends.
            if (input.GetMouseButtonUp(0))
            {
                ExecuteEvents.Execute(d.pointerPress, d, ExecuteEvents.pointerUpHandler);
                if (d.pointerPress != null && d.pointerPress == ExecuteEvents.GetEventHandler<IPointerClickHandler>(over) && d.eligibleForClick)
                    ExecuteEvents.Execute(d.pointerPress, d, ExecuteEvents.pointerClickHandler);
                if (d.dragging) ExecuteEvents.Execute(d.pointerDrag, d, ExecuteEvents.endDragHandler);
                d.eligibleForClick = d.dragging = false;
                d.pointerPress = d.rawPointerPress = d.pointerDrag = null;
            }
        }
    }

    // Axes "Horizontal"/"Vertical" send move events and buttons "Submit"/"Cancel" send submit/cancel to the selection.
    public class StandaloneInputModule : PointerInputModule
    {
        float m_PrevActionTime = float.NegativeInfinity;
        Vector2 m_LastMoveVector;
        int m_ConsecutiveMoveCount;

        public string horizontalAxis { get; set; } = "Horizontal";
        public string verticalAxis { get; set; } = "Vertical";
        public string submitButton { get; set; } = "Submit";
        public string cancelButton { get; set; } = "Cancel";
        public float inputActionsPerSecond { get; set; } = 10f;
        public float repeatDelay { get; set; } = 0.5f;

        /// <summary>
        /// StandaloneInputModule here keeps the base ShouldActivateModule, which needs only the
        /// module enabled and active in the hierarchy; Unity's version also requires some input,
        /// such as a submit, cancel or axis press or mouse movement, unless the module is forced
        /// active.
        /// </summary>
        public override void ActivateModule()
        {
            base.ActivateModule();
            GameObject toSelect = eventSystem.currentSelectedGameObject;
            if (toSelect == null) toSelect = eventSystem.firstSelectedGameObject;
            eventSystem.SetSelectedGameObject(toSelect, GetBaseEventData());
        }

        /// <summary>
        /// Unlike Unity's Process, this sends no update-selected event to the current selection
        /// first, reads no touches and does not check whether the application has focus.
        /// </summary>
        public override void Process()
        {
            if (eventSystem.sendNavigationEvents && !SendMoveEventToSelectedObject())
                SendSubmitEventToSelectedObject();
            ProcessMouseEvent();
        }

        protected bool SendSubmitEventToSelectedObject()
        {
            if (eventSystem.currentSelectedGameObject == null) return false;
            BaseEventData data = GetBaseEventData();
            if (input.GetButtonDown(submitButton)) ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, data, ExecuteEvents.submitHandler);
            if (input.GetButtonDown(cancelButton)) ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, data, ExecuteEvents.cancelHandler);
            return data.used;
        }

        Vector2 GetRawMoveVector()
        {
            var move = new Vector2(input.GetAxisRaw(horizontalAxis), input.GetAxisRaw(verticalAxis));
            if (input.GetButtonDown(horizontalAxis) && move.x != 0f) move.x = move.x > 0f ? 1f : -1f;
            if (input.GetButtonDown(verticalAxis) && move.y != 0f) move.y = move.y > 0f ? 1f : -1f;
            return move;
        }

        // A held direction repeats after repeatDelay, then at inputActionsPerSecond.
        protected bool SendMoveEventToSelectedObject()
        {
            float time = Time.unscaledTime;
            Vector2 movement = GetRawMoveVector();
            if (Mathf.Approximately(movement.x, 0f) && Mathf.Approximately(movement.y, 0f))
            {
                m_ConsecutiveMoveCount = 0;
                return false;
            }
            bool similarDir = Vector2.Dot(movement, m_LastMoveVector) > 0;
            if (similarDir && m_ConsecutiveMoveCount == 1 ? time <= m_PrevActionTime + repeatDelay : time <= m_PrevActionTime + 1f / inputActionsPerSecond)
                return false;
            AxisEventData axisEventData = GetAxisEventData(movement.x, movement.y, 0.6f);
            if (axisEventData.moveDir != MoveDirection.None)
            {
                ExecuteEvents.Execute(eventSystem.currentSelectedGameObject, axisEventData, ExecuteEvents.moveHandler);
                if (!similarDir) m_ConsecutiveMoveCount = 0;
                m_ConsecutiveMoveCount++;
                m_PrevActionTime = time;
                m_LastMoveVector = movement;
            }
            else m_ConsecutiveMoveCount = 0;
            return axisEventData.used;
        }
    }
}
