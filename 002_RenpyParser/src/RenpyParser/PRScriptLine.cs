/*
 * Names the audio channels and defines a sound player contract for script audio, GUI clips and
 * commentary clips, with an optional continuation callback.
 */
namespace RenpyParser
{
    using SimpleExpressionEngine;
    using System;
    using UnityEngine;
    using System.Runtime.Serialization.Formatters;
    using RenPyParser.VGPrompter.DataHolders;

    [Serializable]
    public enum Channel
    {
        Music,
        MusicPoem,
        Sound,
    }

    public interface IPlaySounds
    {
        /// <summary>
        /// next defaults to null, so a caller that has nothing to run afterwards can omit it.
        /// </summary>
        void OnPlay(RenpyAudioData play, IContext context, Action next = null);

        void PlayGUI(AudioClip clip);

        void PlayDevCommentaryClip(string assetName);

        void OnStop(Action next = null);

        void Initialised();
    }
}
