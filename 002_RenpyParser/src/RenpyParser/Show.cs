/*
 * Holds one parsed show statement as serializable fields: image name and variant, an optional
 * transform with call parameters, synonym, layer, behind target and z-order. Several of these
 * optional parts are paired with Has flags. AssetName and Name derive lookup keys from the fields.
 */
using System;
using UnityEngine;

namespace RenpyParser
{
	[Serializable]
	public class Show : IScriptLine
	{
		public string				ImageName;
		public string				Variant;
		public string				TransformName;
		public RenpyCallParameter[]	TransformCallParameters;
		public string				As;
		public string				Layer;
		public string				Behind;
		public int					ZOrder;

		public bool					HasSynonym;
		public bool					HasZOrder;
		public bool					HasBehind;
		public bool					IsLayer;
		public bool					IsImage;
		public bool					IsStringCall;				// Set when using expression string as image name
		public bool					IsShortHand;				// Set when using the X syntax for Show/Hide
		public bool					AllowAutoFocus;
		public bool					Unpausable;

		public const int			DefaultZOrder = 1;

		public SimpleExpressionEngine.CompiledExpression StringCall;	// Store the compiled string call, cached for efficiency

		public Show(string showData)
		{
		}

		public string ToString()
		{
			return string.Format("SHOW {0} {1} {2} {3}", ImageName, Variant, TransformName, ZOrder);
		}

		/// <summary>
		/// ImageName "girl" with Variant "smile" gives "girl smile". An empty Variant gives
		/// ImageName alone, or "" when ImageName is null.
		/// </summary>
		public string AssetName
		{
			get
			{
				if (string.IsNullOrEmpty(Variant))
					return ImageName ?? "";

				return ImageName + " " + Variant;
			}
		}

		/// <summary>
		/// As wins when HasSynonym is set. With HasParent, a non-empty Variant is used. Otherwise
		/// the result is ImageName.
		/// </summary>
		public string Name
		{
			get
			{
				if ( HasSynonym )
					return As;

				if ( HasParent )
				{
					if ( !string.IsNullOrEmpty(Variant) )
						return Variant;

					return ImageName;
				}
				return ImageName;
			}
		}

		private const string k_ShowShorthand = "S ";
		private const string k_HideShorthand = "H ";

		public string	Parent;
		public bool		HasParent;
	}
}
