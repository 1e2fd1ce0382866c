/*
 * Scores how well a search text matches one product link. Each PSLinkWeitage adds up the score for
 * one field of the link, either as a flat weight or as matched letter and word counts.
 * UpdateRelevancyWeitage turns those counts into a weight. PSLinkClient then adds up the five
 * field scores of one link into totalWeitage, and in dev mode it also keeps each score so the
 * result can be inspected.
 */
using System.Linq;
using Zalmevan.ProductCore.Essentials.ProductSearch;

namespace Zalmevan.ProductCore.Essentials.FeatureAnalytics
{
    /// <summary>
    /// One ranked candidate link, with uniqueString identifying it and totalWeitage used for
    /// ordering.
    /// </summary>
    public class PSLinkClient
    {
        public string uniqueString { get; set; }
        public int totalWeitage { get; set; } = 0;
        public PSLinkWeitage linkNameMatch { get; set; } = null;
        public PSLinkWeitage linkFullNameMatch { get; set; } = null;
        public PSLinkWeitage labelMatch { get; set; } = null;
        public PSLinkWeitage keywordsMatch { get; set; } = null;
        public PSLinkWeitage IdMatch { get; set; } = null;
        public ProductLink productLink { get; set; }

        public PSLinkClient(string uniqueString)
        {
            this.uniqueString = uniqueString;
        }

        public PSLinkClient(string uniqueString, ProductLink productLink)
        {
            this.uniqueString = uniqueString;
            this.productLink = productLink;
        }

        /// <summary>
        /// Each argument must be non-null, since each one's weitage is read. Repeated calls add to
        /// totalWeitage rather than replacing it.
        /// </summary>
        public void AddWeitage(PSLinkWeitage fullLinkNameMatchWeitage, PSLinkWeitage linkNameMatchWeitage, PSLinkWeitage labelMatchWeitage, PSLinkWeitage keyWordsMatchWeitage, PSLinkWeitage idMatchWeightage)
        {
            totalWeitage += fullLinkNameMatchWeitage.weitage + linkNameMatchWeitage.weitage + labelMatchWeitage.weitage +keyWordsMatchWeitage.weitage + idMatchWeightage.weitage;

            // The per-field objects are stored only in dev mode, so outside dev mode those
            // properties stay null.
            if (Zalmevan.ProductCore.AppEnvironment.AppConfig.IsDevMode)
            {
                linkFullNameMatch = fullLinkNameMatchWeitage;
                linkNameMatch = linkNameMatchWeitage;
                labelMatch = labelMatchWeitage;
                keywordsMatch = keyWordsMatchWeitage;
                IdMatch = idMatchWeightage;
            }
        }
    }

    public class PSLinkWeitage
    {
        public int weitage { get; set; }
        public string summary { get; set; }
        public float matchedLetterCount { get; set; }
        public float matchedWordsCount { get; set; }
        public float totalWordsCount { get; set; }

        public PSLinkWeitage()
        {
            this.weitage = 0;
            this.summary = "";
            this.matchedLetterCount = 0;
            this.matchedWordsCount = 0;
        }

        /// <summary>
        /// The three relevancy branches record matched letters and words instead of adding weight;
        /// their weight comes later from UpdateRelevancyWeitage. Any other combination of status
        /// and calculation mode adds the given weight directly.
        /// </summary>
        public void Add(string matchedText, int weitage, string searchTextStatus, string weightAgeCalculation = "")
        {
            if (searchTextStatus == "Equals" && weightAgeCalculation == ProductSearch.ProductSearch.RELEVANCY_WEITAGE_CALCULATION)
            {
                // An exact match counts in full: matching "sales" adds 5 letters and 1 word.
                summary += $" [{matchedText}:{matchedText.Length}]";
                matchedLetterCount += matchedText.Length;
                matchedWordsCount += 1;
            }
            else if (searchTextStatus == "StartsWith" && weightAgeCalculation == ProductSearch.ProductSearch.RELEVANCY_WEITAGE_CALCULATION)
            {
                if (matchedText != null)
                {
                    // A partial match counts half: "sales" adds 2.5 letters and 0.75 of a word.
                    float matchedLetters = matchedText.Length / 2f;
                    summary += $" [{matchedText}:{matchedLetters}]";
                    matchedLetterCount += matchedLetters;
                }
                matchedWordsCount += 0.75f;
            }
            else if (searchTextStatus == "Equals" && weightAgeCalculation == ProductSearch.ProductSearch.RELEVANCY_WEITAGE_CALCULATION_BY_HALF)
            {
                if (matchedText != null)
                {
                    float matchedLetters = matchedText.Length / 2f;
                    summary += $" [{matchedText}:{matchedLetters}]";
                    matchedLetterCount += matchedLetters;
                }
                matchedWordsCount += 0.75f;
            }
            else
            {
                // The summary records the status and weight of each flat-weight match.
                this.weitage += weitage;
                summary += $" [{matchedText}({searchTextStatus}):{weitage}]";
            }
        }

        public void UpdateRelevancyWeitage(string linkName)
        {
            // When no relevancy match was recorded, the weight is left unchanged.
            if (matchedWordsCount <= 0 && matchedLetterCount <= 0)
                return;

            /* Removed space in charectors */
            int linkNameLength = linkName.Count(char.IsLetterOrDigit);

            /* Formula for Relevancy: (matchedWordsCount / totalWordsCount) * 100 = matchedRelevancy%
             * ((matchedLetterCount / linkNameLength) * matchRelevancy%) = RelevancyWeitage */

            float matchRelevancy = matchedWordsCount / totalWordsCount;
            matchRelevancy *= 100;
            // For example, 1.75 matched words out of 2 gives 87.5. With 7.5 matched letters
            // against "Sales Report", which has 11 letters and digits, that gives 7.5/11*87.5 ≈
            // 59.66.
            float RelevancyWeitage = (matchedLetterCount / linkNameLength) * matchRelevancy;
            // The fraction is cut off, so 59.66 adds 59.
            weitage += (int)RelevancyWeitage;
            summary += $"[Relevancy {matchedLetterCount}/{linkNameLength}*{(int)matchRelevancy} = {RelevancyWeitage}]";
        }
    }
}
