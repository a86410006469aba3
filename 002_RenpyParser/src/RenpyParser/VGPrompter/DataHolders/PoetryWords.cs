/*
 * Collects poem words with a favour score for each of three characters, added one by one or parsed
 * from comma-separated lines.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RenPyParser.VGPrompter.DataHolders
{
    public class PoetryWords : ScriptableObject
    {
        public List<PoetryWord> poetryWords;

        public void Init()
        {
            poetryWords = new List<PoetryWord>();
        }

        public void AddWord(string word, int sayouriFavour, int natsukiFavour, int yuriFavour)
        {
            // untranslatedWord starts as the same text as word.
            PoetryWord newWord = new PoetryWord
            {
                word = word,
                sayouriFavour = sayouriFavour,
                natsukiFavour = natsukiFavour,
                yuriFavour = yuriFavour,
                untranslatedWord = word
            };

            poetryWords.Add(newWord);
        }

        public bool AddWordFromLine(string line)
        {
            // format: <word>,<sFav>,<nFav>,<yFav>
            string[] words = line.Split(',');
            // A line like "flower,3,1,2" gives four fields; a different field count or an empty
            // first field rejects it without adding anything.
            if (words.Length != 4)
            {
                return false;
            }

            string poetrtWord = words[0];
            if (poetrtWord.Length == 0)
            {
                return false;
            }

            bool success = int.TryParse(words[1], out int sfav);
            // Combining with &= runs all three parses, and the word is added only if every score
            // is a valid integer.
            success &= int.TryParse(words[2], out int nfav);
            success &= int.TryParse(words[3], out int yfav);

            if (success)
            {
                AddWord(poetrtWord, sfav, nfav, yfav);
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
