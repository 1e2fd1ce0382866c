
/*
 * Collects one report's scoring results: score fields, status and contribution strings, the tables
 * used and the index chosen for each query feature. The sort-by, group-by, subquery and most-used
 * setters overwrite a single name, so the last call wins. Filter and easy-filter names are
 * appended to lists that keep duplicates and call order. Join index names go into a HashSet, which
 * drops repeats.
 */
namespace Zalmevan.ProductCore.NewDbperformace;

public class ReportScoreDetails
{
    public int id;
    public string reportName;
    public string persistantName;
    public string description;
    public string indexNameSortBy;
    public string indexNameGroupBy;
    public string indexNameSubQuery;
    public string mostUsedIndex;
    public float score;
    public float totalScore;
    public string reportStatus;
    public string acutualPositiveScoreContribution;
    public string actualNegativeScoreContribution;
    public string totalScoreContribution;
    public string actualScoreContribution;
    public int scorePercentage;
    public string workLoadType;

    public float positiveScore;
    public int negativeScore;

    /// <summary>
    /// The collections start empty rather than null, so callers can add to them at once; the string
    /// fields start null.
    /// </summary>
    public List<string> tablenames = new List<string>();

    public List<string> indexNameFilter = new List<string>();

    public List<string> indexNameEasyFilter = new List<string>();

    public List<string> indexName = new List<string>();

    public int tablesUsedCount;

    public int joinScore = 0;

    public int sortNegativeScore;

    public int joinNegativeScore;

    public HashSet<string> indexNameJoin = new HashSet<string>();


    public void AddIndexNameSortBy(string indexName)
    {
        indexNameSortBy = indexName;

    }

    public void AddIndexNameGroupBy(string indexName)
    {
        indexNameGroupBy = indexName;

    }

    public void AddIndexNameFilterName(string indexName)
    {
        indexNameFilter.Add(indexName);
    }

    public void AddIndexNameEasyFilter(string indexName)
    {
        indexNameEasyFilter.Add(indexName);
    }

    public void AddIndexNameSubQuery(string indexName)
    {
        indexNameSubQuery = indexName;

    }

    public void AddMostUsedIndex(string indexName)
    {
        mostUsedIndex = indexName;

    }

    public void AddJoinFilter(string indexName)
    {
        indexNameJoin.Add(indexName);

    }

}
