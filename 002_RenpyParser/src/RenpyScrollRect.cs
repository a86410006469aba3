/*
 * A ScrollRect that sets a public flag after each completed layout; readers reset the flag
 * themselves to detect the next rebuild.
 */
using UnityEngine.UI;

public class RenpyScrollRect : ScrollRect
{
	public override void LayoutComplete()
	{
		base.LayoutComplete();
		this.LayoutHasBeenRebuilt = true;
	}

	public bool LayoutHasBeenRebuilt;
}
