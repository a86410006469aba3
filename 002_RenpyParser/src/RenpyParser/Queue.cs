/*
 * Splits a queue line on single spaces at construction, keeping the second word as the channel and
 * the third, passed through SanitizePathToAddressableName, as the asset.
 */
namespace RenpyParser
{
	using System;
	using RenPyParser.AssetManagement;

    /// <summary>
    /// Queue, add an audio to the play queue.
    /// </summary>
    [Serializable]
    public class Queue : IScriptLine
    {
        public string QueueData
        {
            get;
            private set;
        }

        public string Channel;
        public string Asset;

        public override string ToString()
        {
            return QueueData;
        }

        public Queue(string renpyAudioData)
        {
            QueueData = renpyAudioData;
            Parse();
        }

        /// <summary>
        /// Parse the queue data into channel and asset.
        /// </summary>
        void Parse()
        {
            // Fewer than three words throws; extra words are ignored, so "queue music a.ogg" gives
            // channel music and an asset derived from a.ogg.
            string[] splits = QueueData.Split(' ');
            Channel = splits[1];
            Asset = splits[2].SanitizePathToAddressableName();
        }
    }
}
