/*
 * Parses a flattened Python class: the first string is the class header and each later string is
 * one method, split on semicolons into a def header followed by body statements.
 */
namespace RenpyParser
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	[Serializable]
	public class PythonClass : IScriptLine
	{
		string         ClassName;
		List<Method>   m_Methods;

		public PythonClass(string[] pythonData)
		{
			// "class Foo(Base):" and "class Foo:" both give Foo.
			ClassName = pythonData[0].Replace("class ", "").Split('(')[0].Replace(":", "");

			for (int i = 0; i < pythonData.Length - 1; ++i)
			{
				if (m_Methods == null)
				{
					m_Methods = new List<Method>();
				}

				string[] classDeclaration = pythonData[i + 1].Split(';');

				Method method = default(Method);
				string methodName = classDeclaration[0];
				// For "def greet(self, name):" the second space-separated word is "greet(self,"
				// and the part before the parenthesis is greet.
				method.name = classDeclaration[0].Split(' ')[1].Split('(')[0];

				int argsStart = methodName.IndexOf('(');
				int argsEnd = methodName.IndexOf(')') - 1;
				string methodArgs = methodName.Substring(argsStart + 1, argsEnd - argsStart).Replace(" ", "");

				if (string.IsNullOrEmpty(methodArgs))
				{
					method.argNames = null;
				}
				else
				{
					method.argNames = methodArgs.Split(',');

					//First variable is self, we don't give a shit about it
					if (method.argNames.Length > 0 && method.argNames[0] == "self")
					{
						// An argument list of only self leaves an empty array, not null.
						method.argNames = method.argNames.Skip(1).ToArray();
					}
				}

				method.body = classDeclaration.Skip(1).ToArray();
				method.hasReturn = pythonData[i + 1].Contains("return");
				m_Methods.Add(method);
			}
		}
	}
}
