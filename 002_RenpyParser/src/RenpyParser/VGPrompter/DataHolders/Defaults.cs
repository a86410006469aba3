/*
 * Stores default variable declarations parsed from expression text as a Unity asset. Add parses
 * each value and tries to evaluate it once with no context. Constant floats and strings go into
 * shared deduplicated pools, while anything else is compiled and kept for later execution. Each
 * declaration records its type and an index into the matching pool. TryGetValue resolves a key
 * back through that index, running compiled expressions against the caller's context. The
 * serialized lists are the real state, and the lookup table is rebuilt from declarations after
 * load or SetAll.
 */
using SimpleExpressionEngine;
using System.Collections.Generic;
using UnityEngine;

namespace RenPyParser.VGPrompter.DataHolders
{
	public class Defaults : ScriptableObject, ISerializationCallbackReceiver
	{
		[System.Serializable]
		public class DefaultDeclaration
		{
			[System.Serializable]
			public enum DeclarationType { String, Float, Expression, Unknown }

			public string name;
			public DeclarationType type;
			/// <summary>
			/// Position in stringList, floatList or expressionList, chosen by type.
			/// </summary>
			public int index;

			public DefaultDeclaration(string name, DeclarationType type, int index)
			{
				this.name = name;
				this.type = type;
				this.index = index;
			}
		}

		/// <summary>
		/// Dotted prefixes of declared keys, filled by RecordScope.
		/// </summary>
		public List<string> scopes;
		public List<DefaultDeclaration> declarations;

		public List<string> stringList;
		public List<float> floatList;
		public List<CompiledExpression> expressionList;

		private Dictionary<string, DefaultDeclaration> lookupTable;

		public void Init()
		{
			declarations = new List<DefaultDeclaration>();
			stringList = new List<string>();
			floatList = new List<float>();
			expressionList = new List<CompiledExpression>();
			lookupTable = new Dictionary<string, DefaultDeclaration>();
			scopes = new List<string>();
		}

		public bool Contains(string key)
		{
			return lookupTable.ContainsKey(key);
		}

		public bool TryGetValue(string key, IContext context, out DataValue value)
		{
			DefaultDeclaration declaration;
			if (lookupTable.TryGetValue(key, out declaration))
			{
				return TryGetValue(declaration, context, out value);
			}
			
			value = new DataValue();
			return false;
		}

		/// <summary>
		/// Returns true for any non-null declaration; an Expression value is recomputed on each
		/// call, so its result depends on the context given.
		/// </summary>
		public bool TryGetValue(DefaultDeclaration declaration, IContext context, out DataValue value)
		{
			value = new DataValue();

			if (declaration != null)
			{
				switch (declaration.type)
				{
					case DefaultDeclaration.DeclarationType.String:
						value = new DataValue(stringList[declaration.index]);
						break;

					case DefaultDeclaration.DeclarationType.Float:
						value = new DataValue(floatList[declaration.index]);
						break;

					case DefaultDeclaration.DeclarationType.Expression:
						value = ExpressionRuntime.Execute(expressionList[declaration.index], context);
						break;
					case DefaultDeclaration.DeclarationType.Unknown:
						// Unknown declarations read their value as text from the string pool.
						string expString = stringList[declaration.index];
						value = new DataValue(expString);
						break;
				}

				return true;
			}

			return false;
		}

		public Node AddUnknown(string key, string value)
		{
			// Builds a call to a generated function name from the hash of the value text, so
			// unparseable text still yields a node: a hash of -42 gives _UnhandledExpression_42().
			int keyID = value.GetHashCode();
			return Parser.Parse($"_UnhandledExpression_{Mathf.Abs(keyID)}" + "()");
		}

		public void Add(string key, string value)
		{
			// A duplicate key throws before anything is parsed or stored.
			if (Contains(key))
			{
				throw new System.Exception("defaults already contains key " + key);
			}

			DefaultDeclaration defaultDeclaration = null;
			Node node = null;
			
			try
			{
				node = Parser.Parse(value);
			}
			catch (System.Exception exception)
			{
				Debug.LogWarning(exception + $"\nWith '{key}' and '{value}'");
				
				node = AddUnknown(key, value);
			}

			if (defaultDeclaration == null && node != null)
            {
                try
                {
                    // Evaluated without a context, so any variable or function reference throws
                    // and the value falls through to being stored as a compiled expression.
                    DataValue resultValue = node.Eval(null);

                    switch (resultValue.GetDataType())
                    {
                        case DataType.Float:
                            defaultDeclaration = AddFloat(key, resultValue.GetFloat());
                            break;

                        case DataType.String:
                            defaultDeclaration = AddString(key, resultValue.GetString());
                            break;
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"Couldn't evaluate. Possible variable or function in the tree. {e}");
                }
			}

			// Reached when evaluation threw or produced a type other than Float or String.
			if (defaultDeclaration == null)
			{
				defaultDeclaration = AddExpression(key, node);
			}

			if (defaultDeclaration != null)
			{
				lookupTable.Add(key, defaultDeclaration);
				declarations.Add(defaultDeclaration);

				RecordScope(key);
			}
		}

		private DefaultDeclaration AddString(string key, string value)
		{
			// Equal constants share one slot: two keys defaulting to "hello" both get the index of
			// the first copy.
			int index = stringList.IndexOf(value);
			if (index == -1)
			{
				index = stringList.Count;
				stringList.Add(value);
			}

			return new DefaultDeclaration(key, DefaultDeclaration.DeclarationType.String, index);
		}

		private DefaultDeclaration AddFloat(string key, float value)
		{
			int index = floatList.IndexOf(value);
			if (index == -1)
			{
				index = floatList.Count;
				floatList.Add(value);
			}

			return new DefaultDeclaration(key, DefaultDeclaration.DeclarationType.Float, index);
		}

		private DefaultDeclaration AddExpression(string key, Node node)
		{
			CompiledExpression exp = new CompiledExpression();
			node.Compile(exp);

			int index = expressionList.Count;
			expressionList.Add(exp);

			return new DefaultDeclaration(key, DefaultDeclaration.DeclarationType.Expression, index);
		}

        public void RecordScope(string key)
        {
            // The search starts at index 1, so for "a.b.c" the loop records "a" and then "a.b"; a
            // leading dot is never treated as a scope separator.
            int indexOfDot = 0;
            indexOfDot = key.IndexOf('.', indexOfDot + 1);
            while (indexOfDot > 0)
            {
                string scope = key.Substring(0, indexOfDot);
                if (scopes.Contains(scope) == false)
                {
                    scopes.Add(scope);
                }

                indexOfDot = key.IndexOf('.', indexOfDot + 1);
            }
        }

		public void SetAll(Defaults other)
		{
			// The lists are taken by reference, so both assets share them after this call.
			declarations = other.declarations;
			stringList = other.stringList;
			floatList = other.floatList;
			expressionList = other.expressionList;

			scopes = other.scopes;

			OnAfterDeserialize();
		}
	
		#region ISerializationCallbackReceiver
		public void OnBeforeSerialize()
		{
			
		} 

		public void OnAfterDeserialize()
		{
			if (declarations != null)
			{
				lookupTable = new Dictionary<string, DefaultDeclaration>();
				foreach (var declaration in declarations)
				{
					lookupTable.Add(declaration.name, declaration);
				}
			}
		} 
		#endregion
	}
}
