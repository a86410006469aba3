/*
 * Wraps a named rendering layer. The constructor creates a GameObject tagged "Layer" under a given
 * hierarchy, starts its transform at zoom 1 and looks up the sorting layer with the same name.
 * VerifyLayers checks at startup that every Layers value has a matching sorting layer, and
 * ChangeHierarchy moves the layer and points screen-space-camera canvases at a new camera.
 */
using System;
using RenPyParser.Transforms;
using UnityEngine;
using UnityPS;

namespace RenPyParser.Sprites
{
	public class Layer : ITransformable
	{
		public enum Layers : byte
		{
			Master = 0,
			Transient = 1,
			Screens = 2,
			Overlay = 3,
			Front = 4
		}

		public const string Master = "master";
		public const string Navigation = "navigation";
		public const string MainMenu = "main_menu";
		public const string Transient = "transient";
		public const string Screens = "screens";
		public const string Overlay = "overlay";
		public const string Front = "front";
		public const string Transitions = "transitions";
		public const string Scratch = "scratch";

		public const string RenpyDefault = Master;

		public CurrentTransform Transform { get; }
		public string Name { get; }
		public bool IsHiding { get; set; }
		public GameObject Object { get; }
		public int Id { get; }
		public BlockRunner BlockRunner { get; }

		public Layer(string name, GameObject hierarchy, BlockRunner blockRunner)
		{
			Transform = new CurrentTransform(this);
			// Zoom starts at 1 on both axes so the layer is drawn at natural size.
			Transform.Transform.XZoom = 1;
			Transform.Transform.YZoom = 1;
			Name = name;
			Object = new GameObject(Name) {tag = "Layer"};
			Object.transform.SetParent(hierarchy.transform, false);
			// Looked up by the layer name, so the name should match a sorting layer.
			Id = SortingLayer.NameToID(Name);
			BlockRunner = blockRunner;
		}

		public static void VerifyLayers()
		{
			var enums = Enum.GetValues(typeof(Layers));
			foreach (var _enum in enums)
			{
				// For example, Layers.Transient is checked as "transient", so the sorting layers
				// need lowercase names.
				var layerName = _enum.ToString().ToLower();
				// An id of 0 is treated as not found.
				if (SortingLayer.NameToID(layerName) == 0)
				{
					throw new InvalidOperationException("Cannot find SortingLayer " + layerName);
				}
			}
		}

		public void ChangeHierarchy(GameObject hierarchy, Camera camera)
		{
			Object.transform.SetParent(hierarchy.transform, false);
			// Covers every direct child of the new hierarchy, not only this layer's object; only
			// the first Canvas found under each child is updated.
			for (int i = 0; i < hierarchy.transform.childCount; i++)
			{
				var child = hierarchy.transform.GetChild(i);
				var canvas = child.gameObject.GetComponentInChildren<Canvas>();
				if (canvas != null && canvas.renderMode == RenderMode.ScreenSpaceCamera)
				{
					canvas.worldCamera = camera;
				}
			}
		}
	}
}
