/*
 * Turns a composite sprite expression of the form im.Composite((w, h), (x, y), "path", ...) or
 * LiveComposite(...) into a size plus parallel arrays of offsets and asset paths. The string is
 * chomped left to right with StringChomps, and any other prefix throws.
 */
using RenpyParser;
using UnityEngine;

namespace RenPyParser.Sprites
{
	public static class CompositeSpriteParser
	{
		public struct FixedCompositeSprite
		{
			public Vector2Int Size;
			public string[] AssetPaths;
			public Vector2Int[] Offsets;
		}

		public static FixedCompositeSprite ParseFixedCompositeSprite(string input)
		{
			var originalString = input;
			//find out if the string starts with a Composite or not, throw exception if not
			if (!input.StartsWith("im.Composite") && !input.StartsWith("LiveComposite"))
			{
				throw new System.Exception("Expected im.Composite or LiveComposite in input");
			}
			input = StringChomps.ChompUntil(input, "((");

			int width;
			input = StringChomps.ChompIntUntil(input, ",", out width);
			int height;
			input = StringChomps.ChompIntUntil(input, ")", out height);
			
			// The image count is the remaining comma count divided by three with integer division;
			// for example, six commas give two images.
			int imagesCount = StringChomps.CountChomps(input, ',') / 3;

			var offsets = new Vector2Int[imagesCount];
			var assetPaths = new string[imagesCount];
			for (int i = 0; i < imagesCount; i++)
			{
				//chomp x,y offset
				input = StringChomps.ChompUntil(input, "(");
				int offsetX;
				input = StringChomps.ChompIntUntil(input, ",", out offsetX);
				int offsetY;
				input = StringChomps.ChompIntUntil(input, ")", out offsetY);
				offsets[i].x = offsetX;
				offsets[i].y = offsetY;

				//chomp asset path
				input = StringChomps.ChompUntil(input, "\"");
				// Quotes are stripped, and each path's index matches its offset's index.
				input = StringChomps.ChompStringUntil(input, "\"", out assetPaths[i]);
			}

			for (int i = 0; i < assetPaths.Length; i++)
			{
				var path = assetPaths[i];
				// im.Composite paths without a gui/ or images/ prefix gain images/, while
				// LiveComposite paths are kept as written.
				if (!path.StartsWith("gui/") && !path.StartsWith("images/") && !originalString.StartsWith("LiveComposite"))
				{
					assetPaths[i] = "images/" + assetPaths[i];
				}
			}

			return new FixedCompositeSprite
			{
				Size = new Vector2Int(width, height),
				Offsets = offsets,
				AssetPaths = assetPaths
			};
		}
	}
}
