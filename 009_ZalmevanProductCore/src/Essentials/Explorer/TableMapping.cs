/*
 * Extends TableConfig with an explorerId, which reads 0 until set.
 */
namespace Zalmevan.ProductCore.Essentials.Explorer;

using Zalmevan.ProductCore.Essentials.QueryBuilder;

public class TableMapping : TableConfig
{
    public int    explorerId   { get; set; }
}
