/*
 * Turns NHibernate SQL results into one DataTable. TransformTuple tags the first row with the
 * column aliases, and TransformList builds columns from them and adds every row, the first
 * included. The result is a one-element list, so callers read the table at index 0. The flag makes
 * an instance serve one query only.
 */
using System;
using System.Collections;
using NHibernate.Transform;
using System.Data;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Debugger;

public class DataTableTransformer : IResultTransformer
{
    // For Exports
    private bool _isHeaderRowAdded;

    public object TransformTuple(object[] tuple, string[] aliases)
    {
        if (!_isHeaderRowAdded)
        {
            _isHeaderRowAdded = true;
            return new Tuple<string[], object[]>(aliases, tuple);
        }

        return tuple;
    }

    public IList TransformList(IList collection)
    {
        if (collection.Count == 0)
        {
            // An empty result yields a table with no columns, still at index 0.
            return new[] { new DataTable() };
        }

        var dataTable = new DataTable();
        // For example, aliases (id,name) with rows (1,a),(2,b) give columns id and name and the
        // rows 1,a then 2,b.
        var headerTuple = (Tuple<string[], object[]>)collection[0];

        foreach (var alias in headerTuple.Item1)
        {
            dataTable.Columns.Add(alias);
        }

        var headerRow = dataTable.NewRow();
        headerRow.ItemArray = headerTuple.Item2;
        dataTable.Rows.Add(headerRow);

        var index = 0;
        foreach (var item in collection)
        {
            if (index++ == 0)
            {
                continue;
            }
            var dataRow = dataTable.NewRow();
            dataRow.ItemArray = (object[])item;
            dataTable.Rows.Add(dataRow);
        }

        return new[] { dataTable };
    }
}
