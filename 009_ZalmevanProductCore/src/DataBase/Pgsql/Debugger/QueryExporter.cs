/*
 * Defines one entry of a debug query file and writes a DataTable to HTML or CSV. QueryHandler
 * carries the SQL, whether to export it, and the file name and format QueryExecutor uses for the
 * export. ToHtml emits a styled page with a header row of column names and one table row per
 * DataRow. ToCsv writes the column names, then one line per row, quoting values that hold commas
 * and leaving nulls empty.
 */
using System;
using System.IO;
using System.Data;

using CsvHelper;
using CsvHelper.Configuration;

namespace Zalmevan.ProductCore.DataBase.Pgsql.Debugger;

public class QueryHandler
{
    public virtual string query { get; set; }

    public virtual bool export { get; set; }
    
    public virtual string fileName { get; set; }
    
    public virtual string format { get; set; } // html/csv
}

public static class DataExporter
{
    public static void ToHtml(this DataTable dt, string filePath)
    {
        // The StreamWriter replaces any existing file at filePath.
        using (StreamWriter writer = new StreamWriter(filePath))
        {
            writer.WriteLine("<!DOCTYPE html>");
            writer.WriteLine("<html>");
            writer.WriteLine("<head>");
            writer.WriteLine("<style>");
            writer.WriteLine(@"
                .custom-table {
                    border: 1px solid #000;
                    border-collapse: collapse;
                    width: 100%;
                    font-family: verdana, Arial, sans-serif;
                    font-size: smaller;
                    background-color: white;
                }

                .custom-table th, .custom-table td {
                    border: 1px solid #000;
                    padding: 5px;
                }
            ");
            writer.WriteLine("</style>");
            writer.WriteLine("</head>");
            writer.WriteLine("<body>");
            writer.WriteLine("<table class='custom-table'>");

            // Write column headers
            writer.WriteLine("<tr>");
            foreach (DataColumn column in dt.Columns)
            {
                writer.Write("<th>");
                writer.Write(column.ColumnName);
                writer.WriteLine("</th>");
            }
            writer.WriteLine("</tr>");

            // Write data rows
            foreach (DataRow row in dt.Rows)
            {
                writer.WriteLine("<tr>");
                foreach (DataColumn column in dt.Columns)
                {
                    writer.Write("<td>");
                    // Each cell is written through its ToString, and DBNull writes an empty cell.
                    writer.Write(row[column.ColumnName]);
                    writer.WriteLine("</td>");
                }
                writer.WriteLine("</tr>");
            }

            writer.WriteLine("</table>");
            writer.WriteLine("</body>");
            writer.WriteLine("</html>");
        }
    }
    public static void ToCsv(this DataTable dtDataTable, string strFilePath)
    {
        // false means overwrite. Header cells come from DataColumn's ToString, which gives the
        // column name.
        StreamWriter sw = new StreamWriter(strFilePath, false); //headers
        for (int i = 0; i < dtDataTable.Columns.Count; i++)
        {
            sw.Write(dtDataTable.Columns[i]);
            if (i < dtDataTable.Columns.Count - 1)
            {
                sw.Write(",");
            }
        }

        sw.Write(sw.NewLine); // rows
        foreach (DataRow dr in dtDataTable.Rows)
        {
            for (int i = 0; i < dtDataTable.Columns.Count; i++)
            {
                // DBNull writes nothing, which leaves an empty field between the commas.
                if (!Convert.IsDBNull(dr[i]))
                {
                    string value = dr[i].ToString();
                    // Only commas trigger quoting: a,b becomes "a,b", while a value without commas
                    // is written unchanged.
                    if (value.Contains(','))
                    {
                        value = String.Format("\"{0}\"", value);
                        sw.Write(value);
                    }
                    else
                    {
                        sw.Write(dr[i].ToString());
                    }

                }
                // Separators are written even after null cells, so every line has Columns.Count -
                // 1 commas.
                if (i < dtDataTable.Columns.Count - 1)
                {
                    sw.Write(",");
                }
            }
            sw.Write(sw.NewLine);
        }
        sw.Close();
    }
}
