/*
 * Wraps a queue statement: the raw text is kept and parsed once into a RenpyParser.Queue at
 * construction, and that same object serves as its script line.
 */
using System;
namespace RenPyParser
{
    [Serializable]
    public class RenpyQueue : RenpyParser.Line, RenpyParser.IWrappable
    {
        public string QueueData { get; }
        public RenpyParser.Queue queue;
        public RenpyQueue(string queueData)
        {
            QueueData = queueData;

            queue = new RenpyParser.Queue(queueData);
        }

        public override bool IsValid()
        {
            // Empty queue text makes the statement invalid.
            return QueueData.Length > 0;
        }

        public RenpyParser.IScriptLine ToWrapper(RenpyParser.RenpyScript renpyScript)
        {
            // The script argument is not used; every call returns the one instance built in the
            // constructor.
            return queue;
        }
    }
}
