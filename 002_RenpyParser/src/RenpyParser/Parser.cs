/*
 * Gathers the fixed vocabulary the script parser matches against: punctuation and indentation
 * characters, statement keywords, transform property and easing names, and positional presets. It
 * also exposes two regular expressions for bracketed interpolation in text and a helper that
 * unescapes escaped opening brackets. Everything is constant or static, so the class holds no
 * per-parse state.
 */
namespace RenpyParser
{
	using System;
	using System.Globalization;
	using System.Text.RegularExpressions;

	public static class Parser
	{
		public const char WHITESPACE = ' ';
		public const char FLOAT_SUFFIX = 'f';
		public const char TAB = '\t';
		public const char QUOTE = '"';
		public const char SINGLE_QUOTE = '\'';
		public const char COLON = ':';
		public const char COMMENT_CHAR = '#';
		public const char UNDERSCORE = '_';
		public const char RENPY_PYLINE_CHAR = '$';
		public const string FUNCTION = "function";
		public const string IF = "if";
		public const string ELIF = "elif";
		public const string ELSE = "else";
		public const string PASS = "pass";
		public const string JUMP = "jump";
		/// <summary>
		/// CALL is a prefix of CALL_SCREEN, so any prefix test must try the longer keyword first or
		/// "call screen x" would read as a plain call.
		/// </summary>
		public const string CALL_SCREEN = "call screen";
		public const string CALL = "call";
		public const string MENU = "menu";
		public const string LABEL = "label";
		public const string WHILE = "while";
		public const string RETURN = "return";
		/// <summary>
		/// INIT is a prefix of INIT_PYTHON and INIT_OFFSET, and PYTHON of PYTHON_EARLY, so the same
		/// longest-first order applies to them.
		/// </summary>
		public const string INIT = "init";
		public const string WINDOW = "window";
		public const string QUEUE = "queue";
		public const string PYTHON = "python";
		public const string CLASS = "class";
		public const string WITH = "with";
		/// <summary>
		/// SHOW_SCREEN and HIDE_SCREEN likewise start with SHOW and HIDE.
		/// </summary>
		public const string SHOW_SCREEN = "show screen";
		public const string SHOW = "show";
		public const string REPLACE = "replace";
		/// <summary>
		/// The shorthand forms are single capital letters, told apart from the lowercase keywords
		/// only by case.
		/// </summary>
		public const string SHOW_SHORTHAND = "S";
		public const string HIDE_SCREEN = "hide screen";
		public const string HIDE = "hide";
		public const string HIDE_SHORTHAND = "H";
		public const string PLAY = "play";
		public const string STOP = "stop";
		public const string SCENE = "scene";
		public const string IMAGE = "image";
		public const string STYLE = "style";
		public const string SCREEN = "screen";
		public const string DEFINE = "define";
		public const string CONTAINS = "contains";
		public const string PAUSE = "pause";
		public const string TIME = "time";
		public const string INIT_PYTHON = "init python";
		public const string PIPE = "|";
		public const string EQUAL = "=";
		public const string SCRIPT = "renpyScript";
		public const string DEFAULT = "default";
		public const string CHARACTER = "Character";
		public const string DYNAMICCHARACTER = "DynamicCharacter";
		public const string TRANSFORM = "transform";
		public const string POS = "pos";
		public const string XPOS = "xpos";
		public const string YPOS = "ypos";
		public const string XCENTER = "xcenter";
		public const string YCENTER = "ycenter";
		public const string XOFFSET = "xoffset";
		public const string YOFFSET = "yoffset";
		public const string XANCHOR = "xanchor";
		public const string YANCHOR = "yanchor";
		public const string ANCHOR = "anchor";
		public const string XALIGN = "xalign";
		public const string YALIGN = "yalign";
		public const string ZOOM = "zoom";
		public const string SIZE = "size";
		public const string ROTATE = "rotate";
		public const string XSIZE = "xsize";
		public const string YSIZE = "ysize";
		public const string XZOOM = "xzoom";
		public const string YZOOM = "yzoom";
		public const string ALPHA = "alpha";
		public const string XTILE = "xtile";
		public const string YTILE = "ytile";
		public const string ON = "on";
		public const string PARALLEL = "parallel";
		public const string CHOICE = "choice";
		/// <summary>
		/// EASEIN and EASEOUT begin their bounce and quad variants, and EASE begins all of them, so
		/// easing names also need longest-first matching.
		/// </summary>
		public const string EASEIN = "easein";
		public const string EASEOUT = "easeout";
		public const string EASEINBOUNCE = "easein_bounce";
		public const string EASEOUTBOUNCE = "easeout_bounce";
		public const string EASEINQUAD = "easein_quad";
		public const string EASEOUTQUAD = "easeout_quad";
		public const string EASE = "ease";
		public const string LINEAR = "linear";
		public const string REPEAT = "repeat";
		public const string SUBPIXEL = "subpixel";
		public const string TRANSFORMANCHOR = "transform_anchor";
		/// <summary>
		/// String form of RENPY_PYLINE_CHAR.
		/// </summary>
		public const string DOLLAR = "$";
		public const string STARTUP_PYTHON = "startup_python";
		/// <summary>
		/// The trailing space keeps DEFINE and DEFAULT, which also begin with "def", from matching
		/// this prefix.
		/// </summary>
		public const string PYTHON_DEFINED_METHOD = "def ";
		public const string PYTHON_EARLY = "python early";
		public const string INIT_OFFSET = "init offset =";
		public const string TRUECENTER = "truecenter";
		public const string RESET = "reset";
		public const string LEFT = "left";
		public const string RIGHT = "right";
		public const string CENTER = "center";
		public const string TOPLEFT = "topleft";
		public const string TOPRIGHT = "topright";
		public const string TOP = "top";
		public const string ADDITIVE = "additive";
		/// <summary>
		/// UNLOCK begins with COMMENT_CHAR, so a first-character comment test also sees it.
		/// </summary>
		public const string UNLOCK = "#@";

		public const string SCREEN_STUB_FUNCTION_PREFIX = "_screen_";

		const NumberStyles NUMBER_STYLE = NumberStyles.Float |
		                                       NumberStyles.AllowThousands |
		                                       NumberStyles.AllowLeadingSign |
		                                       NumberStyles.AllowDecimalPoint |
		                                       NumberStyles.AllowParentheses |
		                                       NumberStyles.AllowTrailingSign |
		                                       NumberStyles.AllowCurrencySymbol |
		                                       NumberStyles.AllowLeadingWhite |
		                                       NumberStyles.AllowTrailingWhite;

		public enum DefineType
		{
			Globals,
			Audio,
			Character
		}

		public enum IndentChar
		{
			Auto,
			Whitespace,
			Tab
		}

		const string IDENTIFIER = @"\w*";
		const string TRANSFORM_IDENTIFIER = @"([a-z]|[A-Z]|_)\w*";
		const string NUMERIC = @"-?\d*(?:\.\d+(?:f)?)?";
		const string DOUBLE_QUOTED_STRING_LITERAL = @"""" + ".*" + @"""";
		const string DOUBLE_QUOTED_STRING_LITERAL_CAPTURING = @"""" + "(.*)" + @"""";

		/// <summary>
		/// Only the backslash-bracket pair is rewritten, so "\[name]" becomes "[name]" while every
		/// other backslash stays as written.
		/// </summary>
		internal static string CustomUnescapeString(string s)
		{
			return s.Replace("\\[", "[");
		}

		/// <summary>
		/// Matches the text between an unescaped opening bracket and the next closing one, brackets
		/// excluded: "Hi [player]!" yields "player", "\[player]" yields nothing because the
		/// lookbehind rejects a backslash before the bracket, and "[]" yields nothing because at
		/// least one character is required.
		/// </summary>
		public static Regex string_interpolation_re = new Regex(@"(?<=(?<!\\)\[)[^\]]+(?=\])", RegexOptions.Multiline);
		/// <summary>
		/// Matches from an opening bracket up to a second opening bracket with no closing bracket
		/// between them, as in the "[a[" of "[a[b]]", which flags interpolation nested inside
		/// interpolation.
		/// </summary>
		public static Regex nested_interpolation_re = new Regex(@"\[[^\]]*\[", RegexOptions.Multiline);
	}
}
