
/*
 * Counts, for one index, how often each kind of query use is matched. overallCount rises on every
 * update. Fields also hold the index's columns, sort orders and actual scan statistics.
 */
namespace Zalmevan.ProductCore.NewDbperformace;

public class IndexDetails
{
    public string columnname { get; set; }
    public string indexname { get; set; }

    public List<string> indexedColumnName = new List<string>();
    public List<string> indexedColumnSortOrder = new List<string>();
    public int indexCount = 0;
    public int filtercount = 0;
    public int easyfiltercount = 0;
    public int sortByCount = 0;
    public int groupByCount = 0;
    public int subQueryCount = 0;
    public int mostUsedCount = 0;
    public int overallCount = 0;
    public int joinCount = 0;

    public int actualIndexScanCount = 0;
    public int actualRowIndexRead = 0;
    public int actualRowIndexFetch = 0;

    /// <summary>
    /// Example: "subQuery" adds 2 to overallCount and 1 each to mostUsedCount, subQueryCount and
    /// sortByCount. "Join" adds 1 each to overallCount, mostUsedCount and joinCount. Any unmatched
    /// string bumps only overallCount and mostUsedCount. Matching is case-sensitive, and a null
    /// criteria throws.
    /// </summary>
    public void UpdateMostUsedIndexStats(string criteria)
    {
        overallCount++;
        mostUsedCount++;

        if (criteria.Equals("sortBy"))
        {
            sortByCount++;
        }
        else if (criteria.Equals("groupBy"))
        {
            groupByCount++;
        }

        if (criteria.Equals("subQuery"))
        {
            subQueryCount++;
            sortByCount++;
            overallCount++;
        }
        if (criteria.Equals("Join"))
        {
            joinCount++;
        }
    }

    public void UpdateSubQueryIndexStats()
    {
        overallCount++;
        subQueryCount++;

    }

    public void UpdateGroupByIndexStats()
    {
        overallCount++;
        groupByCount++;

    }
    
    public void UpdateEasyFilterIndexStats()
    {
        overallCount++;
        easyfiltercount++;

    }

    public void UpdateFilterIndexStats()
    {
        overallCount++;
        filtercount++;

    }

}
