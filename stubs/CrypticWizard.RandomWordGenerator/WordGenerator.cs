// Stand-in for CrypticWizard.RandomWordGenerator (WordGenerator), which is not served on NuGet.
// Only the members the product calls: the constructor, PartOfSpeech and GetWord. Words are picked
// at random from small built-in lists, one per part of speech.
using System.Security.Cryptography;

namespace CrypticWizard.RandomWordGenerator
{
    public class WordGenerator
    {
        public enum PartOfSpeech
        {
            noun,
            verb,
            prefix,
            suffix
        }

        private static readonly string[] Nouns = { "anchor", "badger", "candle", "dragon", "falcon", "garden", "harbor", "island", "jungle", "lantern", "meadow", "orchid", "pepper", "rocket", "silver", "tiger", "valley", "walnut" };
        private static readonly string[] Verbs = { "bake", "climb", "dance", "fly", "gather", "jump", "knit", "paint", "ride", "sail", "sing", "swim", "throw", "wander" };
        private static readonly string[] Prefixes = { "anti", "auto", "bio", "co", "hyper", "inter", "micro", "multi", "over", "post", "pre", "super", "trans", "ultra" };
        private static readonly string[] Suffixes = { "able", "dom", "ful", "hood", "ish", "less", "ment", "ness", "ship", "ward", "wise" };

        public string GetWord(PartOfSpeech partOfSpeech)
        {
            string[] words = partOfSpeech switch
            {
                PartOfSpeech.verb => Verbs,
                PartOfSpeech.prefix => Prefixes,
                PartOfSpeech.suffix => Suffixes,
                _ => Nouns
            };
            return words[RandomNumberGenerator.GetInt32(words.Length)];
        }
    }
}
