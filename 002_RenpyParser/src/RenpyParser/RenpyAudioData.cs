/*
 * Parses a play or queue instruction into a path and optional from, to and loop expressions
 * compiled with SimpleExpressionEngine, then evaluates them against a context on demand. Equality
 * and hashing use only the sanitized asset name, so two instructions for the same file compare
 * equal whatever their options. RenpyAudio pairs such data with a key.
 */
using RenPyParser.AssetManagement;
using SimpleExpressionEngine;
using System;

namespace RenpyParser
{
    [Serializable]
    public struct RenpyAudioData {
        //Instructions from a "play" or "queue" command
        public string name, instruction, path;
        public bool isSilence;
        public CompiledExpression fromexpr, toexpr, loopexpr;
        public string simpleAssetName;
        public bool Looping {
            // Looping holds only when a loop expression compiled to at least one instruction.
            get { return loopexpr != null && loopexpr.instructions.Count > 0; }
        }
        /// <summary>
        /// Left at its default value, so all its fields are null or false.
        /// </summary>
        static public RenpyAudioData None;

        public string GetFrom(IContext context) {
            return Apply(fromexpr, context);
        }
        public string GetTo(IContext context) {
            return Apply(toexpr, context);
        }
        public string GetLoop(IContext context) {
            return Apply(loopexpr, context);
        }
        /// <summary>
        /// A missing or empty expression gives an empty string without running the engine.
        /// </summary>
        private string Apply(CompiledExpression expr, IContext context) {
            if (expr == null) return string.Empty;
            if (expr.instructions.Count == 0) return string.Empty;

            var value = ExpressionRuntime.Execute(expr, context);
            return value.GetAsString();
        }
        public override bool Equals(object obj) {
            return obj is RenpyAudioData && simpleAssetName == ((RenpyAudioData)obj).simpleAssetName;
        }
        public override int GetHashCode() {
            // Hashes only simpleAssetName, matching Equals.
            return simpleAssetName?.GetHashCode() ?? 0;
        }
        static public RenpyAudioData CreateAudioData(string audioStr) {
            RenpyAudioData audioData = default;
            audioData.instruction = audioStr;
            audioData.fromexpr = null; audioData.toexpr = null; audioData.loopexpr = null;
            audioData.isSilence = false;
            if (audioStr.Contains(">")) {
                // The text after the first '>' becomes the path, and the text before it holds the
                // options, e.g. "from 0.5 loop 2 > a.ogg" splits into options "from 0.5 loop 2 "
                // and path " a.ogg".
                audioData.path = audioStr.Split('>')[1];
                //Clean parameters
                audioStr = audioStr.Replace("  +", " ");
                audioStr = audioStr.Replace("+  ", " ");
                audioStr = audioStr.Replace("+", "");
                audioStr = audioStr.Replace("  ", " ");
                string[] toexpr = audioStr.Split('>')[0].Split(' ');
                // Each keyword takes the next token as its value and moves i past it, and the
                // later checks then test that following token; in the example, "from" takes "0.5"
                // and "loop" takes "2". Tokens match by Contains, so any token containing a
                // keyword counts.
                for (int i = 0; i < toexpr.Length; i++) {
                    if (toexpr[i].Contains("from")) {
                        audioData.fromexpr = BuildExpression(toexpr[i + 1]);
                        i++;
                    }
                    if (toexpr[i].Contains("to")) {
                        audioData.toexpr = BuildExpression(toexpr[i + 1]);
                        i++;
                    }
                    if (toexpr[i].Contains("loop")) {
                        audioData.loopexpr = BuildExpression(toexpr[i + 1]);
                        i++;
                    }
                    // A silence sets isSilence and stores its length in toexpr.
                    if (toexpr[i].Contains("silence")) {
                        audioData.isSilence = true;
                        audioData.toexpr = BuildExpression(toexpr[i + 1]);
                        i++;
                    }
                }
            } else {
                // Without '>' the whole string is the path and there are no options.
                audioData.path = audioStr;
            }
            // The sanitized name is what Equals and GetHashCode compare.
            audioData.simpleAssetName = PathHelpers.SanitizePathToAddressableName(audioData.path);
            return audioData;
        }
        static private CompiledExpression BuildExpression(string expr) {
            // An empty token yields null, which is treated as no expression.
            if (string.IsNullOrEmpty(expr)) { return null; }
            return SimpleExpressionEngine.Parser.Compile(expr);
        }
    }
    [Serializable]
    public class RenpyAudio {
        public string Key;
        public RenpyAudioData Value;

        public RenpyAudio() { }
        public RenpyAudio(string key, RenpyAudioData value) {
            Key = key;
            Value = value;
        }
    }
}
