/*
 * Splits dotted property paths at the first dot, with the head naming the nested property and the
 * tail giving the accessor inside it; GetNestedClassProperties filters paths and returns their
 * tails.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zalmevan.Common.Utils.Runtime;

public class CompiledAccessorUtils
{
    public static string GetNestedClassPropertyName(string input)
    {
        // Matches up to the first dot, so "Address.City" gives "Address".
        Match match = Regex.Match(input, @"^[^.]+");
        return match.Value;
    }

    public static string GetMemberAccessor(string propertyExpression)
    {
        // Only the first segment is removed: "Address.City.Name" becomes "City.Name", and a path
        // without a dot comes back unchanged.
        return Regex.Replace(propertyExpression, @"^[^.]+\.", "");
    }
    
    public static List<string> GetNestedClassProperties(List<string> originalPropertyName, string nestedPropertyName)
    {
        // Substring match, so the name can occur anywhere in the path.
        var nestedPropertyNames = originalPropertyName.Where(x => x.Contains('.') && x.Contains(nestedPropertyName));
        return nestedPropertyNames.Any() ? 
            nestedPropertyNames.Select(GetMemberAccessor).ToList() : 
            Enumerable.Empty<string>().ToList();
    }
}
