/*
 * Parses one ALTER TABLE … ADD CONSTRAINT … FOREIGN KEY … REFERENCES … ON DELETE CASCADE statement
 * into a dynamic object holding both table names and both column lists.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalmevan.ProductCore.DataBase.Pgsql;

public class PgsqlUtil
{
    public static ExpandoObject ParseForeignKeyDef(string def)
    {
        // The match is unanchored, so the statement may sit inside longer text. Table names must
        // not contain whitespace, and a constraint without ON DELETE CASCADE fails to match and
        // throws.
        var match = Regex.Match(def,
            @"ALTER TABLE (?<referencing_table>\S+) ADD CONSTRAINT .+ FOREIGN KEY \((?<referencing_columns>.+?)\) REFERENCES (?<referenced_table>\S+)\((?<referenced_columns>.+?)\) ON DELETE CASCADE");
        if (!match.Success) throw new ArgumentException("Invalid foreign key definition.");

        dynamic obj = new ExpandoObject();
        obj.referencingTable = match.Groups["referencing_table"].Value.Trim();
        // For FOREIGN KEY (a, b) the group is "a, b", which splits and trims to ["a", "b"].
        obj.referencingColumns = match.Groups["referencing_columns"].Value.Split(',').Select(c => c.Trim()).ToArray();
        obj.referencedTable = match.Groups["referenced_table"].Value.Trim();
        obj.referencedColumns = match.Groups["referenced_columns"].Value.Split(',').Select(c => c.Trim()).ToArray();
        
        return obj;
    }
}
