/*
 * Tracks script execution as a stack of block cursors: the top entry reads its block's lines by
 * index, and exhausted entries are dropped so reading continues in the block below. Each entry
 * also remembers whether a save should resume after its last line or replay it. Save writes name
 * and line pairs from top to bottom; Load reads them back and pushes bottom first, finding blocks
 * by name.
 */
namespace RenpyParser
{
	using System;
	using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using RenPyParser.VGPrompter.DataHolders;
    using UnityEngine;
	using UnityPS;
	using RenPyParser.Transforms;

	[Serializable]
	public class RenpyCallstackEntry
	{
		public string blockName;
		public int    nextLine;

		private int                            lastLine;
		private RenpyBlock                     block;
		private IEnumerator<Line>              enumerator;
		private bool                           serializeNextLine = true;

		public RenpyCallstackEntry(RenpyBlock block, int nextLine = 0)
		{
			blockName = block.Label;
			this.block = block;
			this.nextLine = nextLine;
			lastLine = nextLine;
			serializeNextLine = true;

			// Both branches start a fresh enumerator; a nonzero start is handed to
			// CollectionHelper.Skip, with nextLine and lastLine both pointing at it.
			if (nextLine == 0)
			{
				enumerator = block.Contents.GetEnumerator();
			}
			else
			{
				enumerator = block.Contents.GetEnumerator();
				CollectionHelper.Skip(nextLine, ref enumerator);
			}
		}

		public Line Next()
		{
			Line line = null;

			if (enumerator.MoveNext())
			{
				line = enumerator.Current;
				lastLine = nextLine++;
			}

			serializeNextLine = line != null ? line.SerialiseNextLine() : true;
			return line;
		}

		public void Rewind()
		{
			// Rebuilds the cursor at lastLine so the next read returns that line again; when
			// nextLine already equals lastLine nothing changes.
			if (nextLine != lastLine)
			{
				enumerator = block.Contents.GetEnumerator();
				nextLine = lastLine;
				CollectionHelper.Skip(lastLine, ref enumerator);
			}
		}

		public Line PeekAhead(int offset = 1)
		{
			// nextLine - 1 is the line last returned, so with nextLine 4 an offset of 1 reads
			// index 4 without moving the enumerator; out-of-range indices give null.
			var index = (nextLine - 1) + offset;

			if (index >= 0 && index < block.Contents.Count)
			{
				return block.Contents[index];
			}

			return null;
		}

		public void GotoLine(int lineNumber)
		{
			if (nextLine != lineNumber)
			{
				nextLine = lineNumber;
				enumerator = block.Contents.GetEnumerator();
				CollectionHelper.Skip(nextLine, ref enumerator);
			}
		}

		public RenpyBlock GetBlock()
		{
			return block;
		}

		public int SerializeLine
		{
			get { return serializeNextLine ? nextLine : lastLine; }
		}
	}

	[Serializable]
	public class RenpyCallstack
	{
		public Stack<RenpyCallstackEntry>    callstack;
		public ITransformable Transformable { get; private set; }

		private Line   lastLine;
		private bool   hasFinished;

		public RenpyCallstack (ITransformable transformable) 
		{
			Transformable = transformable;
			callstack = new Stack<RenpyCallstackEntry>();
			hasFinished = false;
		}

		public void PushBlock (RenpyBlock block, int startingLine = 0) 
		{
			if (block != null) 
			{
				var entry = new RenpyCallstackEntry (block, startingLine);
				callstack.Push(entry);
			}
		}

		public void PopBlock() 
		{
			callstack.Pop ();
		}

		public Line Next(bool updateLastLine = true) 
		{
			if(callstack.Count <= 0)
			{
				lastLine = null;
				return null;
			}

			Line line = null;

			// Exhausted entries are popped until a line appears or the stack empties, so a
			// finished block continues in the one below.
			while (line == null) 
			{
				if (callstack.Count == 0)
				{
					break;
				}

				line = callstack.Peek().Next();
				if (line == null && callstack.Count > 0)
				{
					callstack.Pop();
				}
			}

			// Skip passes false so PeekAhead(0) keeps returning the last line actually handed out.
			if (updateLastLine)
			{
				lastLine = line;
			}

			return line;
		}

		public Line PeekAhead(int offset = 0)
		{
			if (offset < 0)
				throw new InvalidOperationException("PeekAhead can't go back to previous lines");

			Line line = null;

			if (offset == 0)
			{
				// Offset 0 gives the last returned line, which may belong to an entry already
				// popped; positive offsets read only the top block.
				line = lastLine;
			}
			else
			{
				if (callstack.Count <= 0)
				{
					throw new InvalidOperationException("Renpy callstack is empty");
				}

				line = callstack.Peek().PeekAhead(offset);
			}

			return line;
		}

		public void Skip(int amount = 1) 
		{
			for (var i = 0; i < amount; ++i)
			{
				Next(false);
			}
		}

		/// <summary>
		/// Changes the current line we are in the callstack
		/// </summary>
		/// <param name="lineNumber">Line number.</param>
		public void GotoLine(int lineNumber) 
		{
			callstack.Peek().GotoLine(lineNumber);
		}

		/// <summary>
		/// Copies the last stack entry from the origin callstack.
		/// </summary>
		/// <param name="origin">Origin.</param>
		public void CloneLastCallstackEntry(RenpyCallstack origin)
		{
			var entry = origin.callstack.Peek();
			// The new entry gets its own enumerator on the same block, so advancing one callstack
			// does not move the other.
			PushBlock(entry.GetBlock(), entry.nextLine);
		}

		public void SetFinished(bool finished)
		{
			hasFinished = finished;
		}

		public bool HasFinished()
		{
			return hasFinished;
		}

		public void Save(Stream stream, IFormatter formatter)
		{
			int numBlocks = callstack.Count;
			formatter.Serialize(stream, numBlocks);

			foreach (var callstackEntry in callstack)
			{
				formatter.Serialize(stream, callstackEntry.blockName);

				if (callstackEntry.blockName == "poem")
				{
					formatter.Serialize(stream, 0);
				}
				else
				{
					formatter.Serialize(stream, callstackEntry.SerializeLine);
				}
			}
		}

		public void Load(Stream stream, IFormatter formatter, Blocks blocks)
		{
			int nBlocks = (int)formatter.Deserialize(stream);
			var blockLines = new KeyValuePair<string, int>[nBlocks];

			// Stack enumeration wrote the top first, so filling from the end puts the bottom at
			// index 0; pushing from index 0 rebuilds the original order.
			for (int i = nBlocks - 1; i >= 0; --i)
			{
				blockLines[i] = new KeyValuePair<string, int>((string)formatter.Deserialize(stream),
															  (int)formatter.Deserialize(stream));
			}

			callstack.Clear();

			// Index nBlocks - 1 is the top entry, so the adjustment below touches only the
			// innermost block, loading it one line earlier.
			var shamefulLineHardCodingFix = nBlocks - 1;

			if(shamefulLineHardCodingFix < 0)
			{
				shamefulLineHardCodingFix = 0;
			}

			for (int i = 0; i < nBlocks; i++)
			{
				KeyValuePair<string, int> entry = blockLines[i];
				var block = blocks.GetValue(entry.Key);

				// Only when it loads the lions mouth, and EXCLUSIVELY the lions mouth.
				// If we don't do this, the save menu will crash while scrolling down and hit the poem
				if(i == shamefulLineHardCodingFix && entry.Value == 60 && block.Label == "yuri_exclusive2_1_ch22" && entry.Key == "yuri_exclusive2_1_ch22")
				{
					PushBlock(block, entry.Value - 1);
				}
				else
				{
					PushBlock(block, entry.Value);
				}
			}
		}

		public void SetTransformable(ITransformable transformable)
		{
			Transformable = transformable;
		}

		/// <summary>
		/// Called when a return is called, we need to pop the last callstack entry
		/// </summary>
		/// <param name="label">Label.</param>
		public void PopToLabel(string label)
		{
			while (callstack.Count > 0)
			{
				// Keeps the matching entry on top; with no match the stack is emptied.
				if (callstack.Peek().blockName != label)
				{
					callstack.Pop();
				}
				else
				{
					break;
				}
			}
		}
	}
}
