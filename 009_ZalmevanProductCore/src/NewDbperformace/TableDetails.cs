
/*
 * Holds one table's name, column names and per-index details keyed by string; only the index map
 * is created up front, so columnsName starts null.
 */
namespace Zalmevan.ProductCore.NewDbperformace;

public class TableDetails
{

    public string tableName;

    public Dictionary<string, IndexDetails> IndexDetailsList;

    public List<string> columnsName;

    public TableDetails()
    {
        IndexDetailsList = new Dictionary<string, IndexDetails>();


    }
}
