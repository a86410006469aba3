using UnityEngine;
using UnityPS;
using UnityEngine.UI;
using TMPro;
using static UnityEngine.UI.Navigation;
using System;
using System.Collections.Generic;
using System.Linq;

public class GallerySection : MonoBehaviour
{
	public System.Action<GalleryConfiguration.GalleryEntry> OnThumbnailSelected;
	public TextMeshProUGUI SectionTitle;
	public GridLayoutGroup ThumbnailGrid;
	public GameObject ThumbnailPrefab;


	// Grid reference

	private UnityEngine.UI.Selectable[,] grid;
	private int columns;
	private int rows;

	private int elementsCount;

	public void SetFirstSelected()
	{
		var thumbnails = this.ThumbnailGrid.transform;
		if (thumbnails != null && thumbnails.childCount > 0)
		{
			thumbnails.GetChild(0).GetComponent<Button>().Select();
		}
	}

	public void SetSectionInfo(int sectionIndex, string sectionName, List<GalleryConfiguration.GalleryEntry> entries, Dictionary<string, Sprite> thumbnails, long lastViewedTime, bool skipUnlockChecks = false)
	{
		SectionTitle.text = sectionName;

		var rectTransform = GetComponent<RectTransform>();
		for (int i = 0; i < entries.Count; i++)
		{
			// Setup each thumbnail
			var thumb = Instantiate(ThumbnailPrefab, ThumbnailGrid.transform).GetComponent<SceneThumbnail>();
			var entryInfo = entries[i];

			// Pass a delegate so the gallery can do invoke a method (and pass entryInfo) when a thumbnail is clicked

			thumb.OnThumbnailSelected = this.OnThumbnailSelected;
			thumb.SetEntryInfo(entryInfo, thumbnails[entryInfo.EntryId], lastViewedTime, this, sectionIndex, i, skipUnlockChecks);
		}

		// Resize this panel based on the grid layout component's preferred height. This prevents overlapping/overflowing thumbnails
		var grid = ThumbnailGrid.GetComponent<RectTransform>();
		LayoutRebuilder.ForceRebuildLayoutImmediate(grid);
		float hgt = Mathf.Abs(grid.rect.yMin) + Mathf.Abs(grid.localPosition.y);
		rectTransform.sizeDelta = new Vector2(
			rectTransform.sizeDelta.x,
			hgt);
	}

	// Set navigation for controller (find 4 neighbours)
	public void SetNavigation(GallerySection prevSection, GallerySection nextSection)
	{
		if (grid == null)
		{
			GenerateGrid();
		}

		/*
		grid is the 2D array representing the grid, and stores only the selectables
		UI.Selectable					UI.Selectable	UI.Selectable		UI.Selectable
		selectables[0,0]				...				selectables[1, 0]	...
		selectables[0,1]					.				.	
		...									.					.
		=> [x,y], x is col, y is row
		 */

		int index = -1;
		for (int row = 0; row < grid.GetLength(1); row++)
		{
			for (int col = 0; col < grid.GetLength(0); col++)
			{
				index++;
				// index is used for last if statement/case

				var cur = this.grid[col, row];
				if (cur == null)
				{
					continue;
				}

				var thisSelectable = cur;
				var navigation = thisSelectable.navigation;
				navigation.mode = Mode.Explicit;

				// Top element in current section
				// Check if prev section exists (might be first section)
				if (row == 0)
				{
					// Set the AboveSelectable to the corresponding bottom element from the previous section
					if (prevSection != null)
					{
						navigation.selectOnUp = prevSection.GetBottomSelectable(col);
					}
					else
					{
						navigation.selectOnUp = null;
					}
				}
				else
				{
					navigation.selectOnUp =
						this.grid[col, row - 1];
				}
					
				// Bottom element in current section
				// If its the last element in the current section (index: cur + columns >= count) 
				if (row == rows - 1 || index + columns >= elementsCount)
				{
					// If next section exists (might be last section)
					if (nextSection != null)
					{
						// Set the match column in next section (make sure to check edge case, if columns < nextsections columns)
						navigation.selectOnDown = nextSection.GetTopSelectable(col);
					}
					else if (row == rows - 2)
					{
						// Edge case where next row is not full, just set the last element
						var trans = this.ThumbnailGrid.transform;
						navigation.selectOnDown = trans.GetChild(elementsCount - 1).GetComponent<Selectable>();
					}
					else
					{
						// Just set null if nextSection doesnt exist
						navigation.selectOnDown = null;
					}
				}
				else
				{
					try
					{
						navigation.selectOnDown =
							this.grid[col, row + 1];
					}
					catch (IndexOutOfRangeException e)
					{
						Debug.LogException(e, cur);
						Debug.Log(
							$"     x: {col}; y: {row}; columns: {this.columns}; rows: {this.rows}; elementsCount: {this.elementsCount}", cur);
					}
					
				}

				navigation.selectOnLeft = col > 0 ? this.grid[col - 1, row] : null;
				navigation.selectOnRight = col < columns - 1 ? this.grid[col + 1, row] : null;

				thisSelectable.navigation = navigation;
			}
		}
	}

	void GenerateGrid()
	{
		elementsCount = ThumbnailGrid.transform.childCount;

		if (ThumbnailGrid == null)
		{
			// assume 1 col per row
			columns = 1;
		}
		else
		{
			// Get constraint count
			columns = this.ThumbnailGrid.constraintCount;
		}

		rows = Mathf.CeilToInt(((float) elementsCount / Mathf.Max(1, (float) columns)));
		this.grid = new Selectable[columns, rows];

		int row = 0;
		int col = 0;
		foreach (Transform tf in ThumbnailGrid.transform)
		{
			// Set the grid pos for this row and col to the transforms selectable component
			grid[col, row] = tf.GetComponent<Selectable>();
			col++;
			if (col >= columns)
			{
				col = 0;
				row++;
			}
		}
	}

	public Selectable GetTopSelectable(int column)
	{
		if (this.grid == null)
		{
			this.GenerateGrid();
		}
		
		// Return the selectable at the top (of this column)
		if (this.columns == 0 || this.rows == 0)
		{
			return null;
		}
		for (int i = column; i >= 0; i--)
		{
			if (i >= elementsCount)
			{
				continue;
			}
			else
			{
				return grid[i, 0];
			}
		}

		return null;
	}

	public Selectable GetBottomSelectable(int column)
	{
		if (this.grid == null)
		{
			this.GenerateGrid();
		}
		
		if (this.columns == 0 || this.rows == 0)
		{
			return null;
		}

		// Gets the selectable at the bottom -- instead of checking if it exists, just work our way backwards
		// Order is: Go into the last row and check that column. if not there, check the column left in the row above
		var row = this.rows - 1;
		var cur = this.grid[column, row];
		if (cur != null)
		{
			return cur;
		}
		
		// Check the element above in the current column
		if (row - 1 >= 0 && grid[column, row - 1] != null)
		{
			return grid[column, row - 1];
		}

		for (var col = column - 1; col >= 0; col--)
		{
			if (grid[col, row] != null)
			{
				// First col we find that exists
				return grid[col, row];
			}
		}

		return null;
	}
}
