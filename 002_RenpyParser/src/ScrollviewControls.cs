/*
 * Moves a scrollbar by Step for each up or down navigation event, clamped to 0 to 1, so 0.98 plus
 * 0.05 gives 1.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class ScrollviewControls : MonoBehaviour, IMoveHandler
{
	public Scrollbar Target;
	public float Step = .05f;

	public void Increment()
	{
		Target.value = Mathf.Clamp01(Target.value + Step);
	}

	public void Decrement()
	{
		Target.value = Mathf.Clamp01(Target.value - Step);
	}

	public void OnMove(AxisEventData eventData)
	{
		if (eventData.moveDir == MoveDirection.Up)
		{
			Increment();
		}
		if (eventData.moveDir == MoveDirection.Down)
		{
			Decrement();
		}
	}
}
