/*
 * Offers each distinct screen resolution as a selectable item and reports which one matches the
 * current screen size.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.EventSystems;

[CreateAssetMenu(menuName = "Selector Providers/Resolution Selector Provider")]
public class ResolutionSelectorProvider : SelectorItemsProvider {

	public class ResolutionItem : SelectorItem
	{
		public Vector2Int resolution;

		public ResolutionItem(Vector2Int resolution)
		{
			this.resolution = resolution;
		}

		public string GetLocalizedString()
		{
			return string.Format("{0}x{1}", resolution.x, resolution.y);
		}

		/// <summary>
		/// Before resizing, the selected object's ResolutionChangeReactor keeps itself selected and
		/// mouse movement is ignored for the same 0.25 s; full-screen mode is kept as it is.
		/// </summary>
		public void ItemSelected()
		{
			float timeToForceSelect = 0.25f;
			if (EventSystem.current.currentSelectedGameObject != null)
			{
				ResolutionChangeReactor resChangeReactor = EventSystem.current.currentSelectedGameObject.GetComponent<ResolutionChangeReactor>();
				if (resChangeReactor != null)
				{
					resChangeReactor.ForceCurrentSelected(timeToForceSelect);
				}
			}
			Renpy.Input.IgnoreMouseMovement(timeToForceSelect);
			Screen.SetResolution(resolution.x, resolution.y, Screen.fullScreen);
		}
	}

	private ResolutionItem[] items;

    public override int GetActiveItem()
    {
        // Searches the items filled by GetSelectorItems and returns 0 when no size matches the
        // screen.
        for (int iItem = 0; iItem < items.Length; ++iItem)
        {
            var resolution = items[iItem].resolution;

            if (resolution.x == Screen.width && resolution.y == Screen.height)
            {
                return iItem;
            }
        }
        return 0;
    }

    public override SelectorItem[] GetSelectorItems()
    {
        HashSet<Vector2Int> resolutionCache = new HashSet<Vector2Int>();
        List<ResolutionItem> result = new List<ResolutionItem>();

        foreach (Resolution res in Screen.resolutions)
        {
            Vector2Int resolution = new Vector2Int(res.width, res.height);
            // Sizes listed more than once, such as at several refresh rates, are added only once,
            // in the order first seen.
            if (resolutionCache.Contains(resolution) == false)
            {
                resolutionCache.Add(resolution);
                result.Add(new ResolutionItem(resolution));
            }
        }

        // Kept so that GetActiveItem searches the same list that was handed out.
        items = result.ToArray();

        return items;
    }
}
