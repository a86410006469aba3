/*
 * Keeps a "characters" directory holding one empty ".chr" marker file per character, and decides
 * which markers exist from the saved playthrough number. RestoreRelevantCharacters first calls
 * RestoreAllCharacters, which creates the directory and any missing files. It then deletes the
 * files that belong to that playthrough. Every file operation goes through Renpy.FileSystem, and
 * existence checks wait on the Result of its Exists call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RenPyParser.Characters
{
    public class Characters : ICharacters
    {
        private const string k_CharacterPath = "characters";
        private const string k_ConfigBasedir = "config.basedir";
        private const string k_PersistentPlaythrough = "persistent.playthrough";
        
        public const string MonikaCharacterName = "monika";
        public const string NatsukiCharacterName = "natsuki";
        public const string YuriCharacterName = "yuri";
        public const string SayoriCharacterName = "sayori";

        /// <summary>
        /// Fixed order in which RestoreAllCharacters checks and recreates the four files.
        /// </summary>
        private static readonly List<string> k_Characters = new List<string>()
        {
            SayoriCharacterName, NatsukiCharacterName, YuriCharacterName, MonikaCharacterName
        };

        public void RestoreRelevantCharacters()
        {
            // Based on graph. It's defined anyway by the script, but this is prudent for docs
            RestoreAllCharacters();
            // The persistent value is a float and is floored before the switch, so 2.7 becomes 2
            // and deletes only sayori; 0 and any value above 4 delete nothing and keep all four
            // files.
            int version = (int) Mathf.Floor(Renpy.CurrentContext.GetVariableFloat(k_PersistentPlaythrough));
            switch (version)
            {
                // Deleted at end of 1st
                case 1:
                // Playthroughs 1 and 2 share one branch.
                case 2:
                    DeleteCharacter(SayoriCharacterName);
                    break;
                // Deleted at end of 2nd
                case 3:
                    DeleteCharacter(SayoriCharacterName);
                    DeleteCharacter(NatsukiCharacterName);
                    DeleteCharacter(YuriCharacterName);
                    break;
                // Only monika is removed here; the other three were just recreated above, so they
                // remain.
                case 4:
                    DeleteCharacter(MonikaCharacterName);
                    break;
                default:
                    break;
            }
        }

        public void RestoreAllCharacters()
        {
            // The directory has to exist before Touch can create files inside it.
            VerifyCharacterFolder();
            foreach (string character in k_Characters)
            {
                // Files that already exist are left alone, so their contents survive a restore.
                if (!Exists(character))
                {
                    RestoreCharacter(character);
                }   
            }
        }

        public void DeleteCharacter(string name)
        {
            string characterFile = GetCharacterFile(name);
            Renpy.FileSystem.Delete(characterFile);
        }

        public bool Exists(string name)
        {
            string characterFile = GetCharacterFile(name);
            return Renpy.FileSystem.Exists(characterFile).Result;
        }

        private void RestoreCharacter(string name)
        {
            string characterFile = GetCharacterFile(name);
            // From RestoreAllCharacters this runs only for missing files, so the delete branch
            // does not run on that path; Touch then creates an empty file.
            if (Exists(name))
            {
                Renpy.FileSystem.Delete(characterFile);
            }

            Renpy.FileSystem.Touch(characterFile);
        }

        private static void VerifyCharacterFolder()
        {
            string characterDirectory = GetCharacterDirectory();
            if (!Renpy.FileSystem.Exists(characterDirectory).Result)
            {
                Renpy.FileSystem.MakeDirectories(characterDirectory);
            }
        }

        private static string GetCharacterDirectory()
        {
            return k_CharacterPath;
        }

        public static string GetCharacterFile(string name)
        {
            // For example "sayori" gives "characters/sayori.chr", a path relative to wherever
            // Renpy.FileSystem resolves it.
            return GetCharacterDirectory() + "/" + name + ".chr";
        }
    }
}
