/*
 * The runtime front of the imported script. It holds the data assets (lines, defaults, styles,
 * characters, blocks, audio), resolves labels, images and transforms to a block and start line
 * through the Blocks entry points, looks dialogue text up and interpolates "[expression]" parts,
 * keeps the condition delegates, bridges python lines to the execution context, primes and
 * validates every block, and forwards saving and loading to the execution context.
 */
namespace RenpyParser
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using RenPyParser.Transforms;
    using RenPyParser.VGPrompter.DataHolders;
    using RenpyEvents;
    using SimpleExpressionEngine;
    using UnityEngine;

    [Serializable]
    public class RenpyScript
    {
        /// <summary>
        /// The tag of an else branch: its condition is always true.
        /// </summary>
        public const string TRUE = "True";
        public const string COMMA = ", ";

        public static int NumberOfMenus;

        public static ILogger Logger => Debug.unityLogger;

        /// <summary>
        /// A Korean particle written after the player's name as "A(B)": A follows a final consonant,
        /// B a vowel, e.g. "[player]이(가)".
        /// </summary>
        private static readonly Regex k_KoreanParticle = new Regex(@"\[player\]([가-힣]{1,2})\(([가-힣]{1,2})\)");

        [NonSerialized] private Blocks m_Blocks;
        [NonSerialized] private Dictionary<string, Func<bool>> m_Conditions = new Dictionary<string, Func<bool>>();
        [NonSerialized] private Dictionary<string, EventWithParams> m_ParamActions;
        [NonSerialized] private GameObject m_Lib;

        [NonSerialized] public RenpyExecutionContext executionContext;

        public string StartingLabel { get; set; }

        public AudioDefines AudioDefines { get; private set; }
        public Defaults Defaults { get; private set; }
        public Defaults Globals { get; private set; }
        public StyleDefinitions Styles { get; private set; }
        public Characters Characters { get; private set; }

        public void SetScriptableObjects(Lines lines, Defaults globals, Defaults defaults, StyleDefinitions styles, Characters characters, Blocks blocks, AudioDefines audioDefines)
        {
            Globals = globals;
            Defaults = defaults;
            Styles = styles;
            Characters = characters;
            m_Blocks = blocks;
            AudioDefines = audioDefines;
        }

        public void SetDelegates(Dictionary<string, Func<bool>> knownLabels, List<string> methods, Dictionary<string, EventWithParams> paramActions)
        {
            m_Conditions = knownLabels;
            m_ParamActions = paramActions;
        }

        public void SetLib(GameObject proxyLibObject)
        {
            m_Lib = proxyLibObject;
        }

        public void SetExecutionContext(RenpyExecutionContext context)
        {
            executionContext = context;
        }

        /// <summary>
        /// Hands every block this script and primes it: goto targets, conditions, menus and the
        /// easing of eased transforms, which is not serialised.
        /// </summary>
        public void Prime(Func<IEnumerator, Coroutine> startCoroutine)
        {
            foreach (RenpyBlock block in m_Blocks.GetValues())
            {
                block.RenpyScript = this;
                block.Prime();
            }
        }

        public void Validate()
        {
            if (!m_Blocks.ValidateAll())
            {
                throw new Exception("Invalid block in the script!");
            }
        }

        #region Labels
        public bool TryResolveLabel(string label, out (RenpyBlock block, int line) target)
        {
            BlockEntryPoint entryPoint = m_Blocks.GetEntryPoint(label);
            if (entryPoint == null || !m_Blocks.Contains(entryPoint.label))
            {
                target = default;
                return false;
            }

            target = (m_Blocks.GetValue(entryPoint.label), entryPoint.startIndex);
            return true;
        }

        /// <summary>
        /// Throws through Blocks.GetValue when nothing answers to the label.
        /// </summary>
        public (RenpyBlock block, int line) ResolveLabel(string label)
        {
            (RenpyBlock block, int line) target;
            if (!TryResolveLabel(label, out target))
            {
                target = (m_Blocks.GetValue(label), 0);
            }
            return target;
        }
        #endregion

        #region Conditions
        public Func<bool> GetCondition(string tag)
        {
            Func<bool> condition;
            if (!m_Conditions.TryGetValue(tag, out condition))
            {
                if (tag == TRUE)
                {
                    condition = () => true;
                }
                else
                {
                    CompiledExpression expression = SimpleExpressionEngine.Parser.Compile(tag);
                    condition = () => ExpressionRuntime.Execute(expression, executionContext).GetBool();
                }
                m_Conditions[tag] = condition;
            }
            return condition;
        }
        #endregion

        #region Text
        public string GetText(string tag, string parentLabel, int textID, bool toInterpolate)
        {
            string text = ((Lines)Renpy.Text).GetValue(parentLabel, textID); // the current language's lines
            return toInterpolate ? InterpolateText(text) : text;
        }

        public string GetGlobalText(string key, bool toInterpolate)
        {
            DataValue value;
            if (!Globals.TryGetValue(key, executionContext, out value))
            {
                return string.Empty;
            }
            string text = value.GetAsString();
            return toInterpolate ? InterpolateText(text) : text;
        }

        /// <summary>
        /// Replaces every unescaped "[expression]" with its value in the execution context, then
        /// turns the escaped "\[" into "[".
        /// </summary>
        public string InterpolateText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            MatchCollection matches = Parser.string_interpolation_re.Matches(text);
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                Match match = matches[i];
                CompiledExpression expression = SimpleExpressionEngine.Parser.Compile(match.Value);
                string value = ExpressionRuntime.Execute(expression, executionContext).GetAsString();
                text = text.Substring(0, match.Index - 1) + value + text.Substring(match.Index + match.Length + 1);
            }

            return Parser.CustomUnescapeString(text);
        }

        public static string KoreanNameWithParticle(string text, string name)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(name))
            {
                return text;
            }

            // Hangul syllables are 0xAC00 + (initial * 21 + medial) * 28 + final, final 0 being none
            // and 8 being ㄹ, after which "으로" shortens to "로".
            int final = name[name.Length - 1] >= 0xAC00 && name[name.Length - 1] <= 0xD7A3 ? (name[name.Length - 1] - 0xAC00) % 28 : 0;
            return k_KoreanParticle.Replace(text, m =>
            {
                bool consonantForm = final != 0 && !(final == 8 && m.Groups[1].Value == "으로");
                return "[player]" + (consonantForm ? m.Groups[1].Value : m.Groups[2].Value);
            });
        }
        #endregion

        #region Python
        /// <summary>
        /// Calls the ATL function as function(transformable, st, at). A number returned means: call
        /// again after that many seconds; an IEnumerator is run before the next call; anything else
        /// ends the function.
        /// </summary>
        public bool HandleFunction(Function function, ITransformable transformable, float st, float at, out IEnumerator inner)
        {
            inner = null;
            DataValue result;
            DataValue[] arguments = { new DataValue(transformable), new DataValue(st), new DataValue(at) };
            if (!executionContext.CallFunction(function.FunctionName, arguments, null, out result))
            {
                Logger.Log("Unknown function " + function.FunctionName);
                return false;
            }

            if (result.GetDataType() == DataType.Float)
            {
                inner = WaitFor(result.GetFloat());
            }
            else if (result.IsObject<IEnumerator>())
            {
                inner = result.GetObjectAs<IEnumerator>();
            }
            return inner != null;
        }

        private static IEnumerator WaitFor(float seconds)
        {
            yield return new WaitForSeconds(seconds);
        }

        public DataValue HandleOneLinePython(OneLinePython line)
        {
            return ExpressionRuntime.Execute(line.compiledExpression, executionContext);
        }

        /// <summary>
        /// A named event with string parameters gets the block's lines; otherwise the generated
        /// method of the python libraries runs, and what it returns (a Func&lt;bool&gt; to wait on, an
        /// IEnumerator to run, or nothing) is handed back.
        /// </summary>
        public object HandleInLinePython(InLinePython line)
        {
            EventWithParams paramAction;
            if (m_ParamActions != null && m_ParamActions.TryGetValue(line.functionName, out paramAction))
            {
                paramAction.Invoke(line.PythonData.Split('\n'));
                return null;
            }

            DataValue result;
            if (!executionContext.CallFunction(line.functionName, new DataValue[0], null, out result))
            {
                Logger.Log("Unknown inline python block " + line.functionName + " on " + (m_Lib != null ? m_Lib.name : "no library"));
                return null;
            }
            return result.GetDataType() == DataType.ObjectRef ? result.GetObject() : null;
        }
        #endregion

        #region Save/Load
        public Task Save(Stream stream, IFormatter formatter)
        {
            return executionContext.Save(stream, formatter);
        }

        public void Load(Stream stream, IFormatter formatter, Blocks blocks)
        {
            executionContext.Load(stream, formatter, blocks);
        }

        public void SavePersistent(Stream stream, IFormatter formatter)
        {
            executionContext.SavePersistent(stream, formatter);
        }

        public void LoadPersistent(Stream stream, IFormatter formatter)
        {
            executionContext.LoadPersistent(stream, formatter);
        }
        #endregion
    }
}
