/*
 * Keeps a process-wide static registry from a key to a bit-array length. A key is either a column
 * name or an assembly-qualified type name. Initialize seeds the entry for
 * BitArrayDynamic<LicenseHoldingType>. SetBitArrayLengthsByColumnName adds a length, either given
 * directly or counted from a JSON array file. GetBitArrayLength reads a length back and gives -1
 * for an unknown key. The shown methods only add keys that are absent, so the first registration
 * of a key wins, and a registration error is logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;

namespace Zalmevan.ProductCore.Essentials.CustomUserTypes.BitArrayCustomUserType;

public class BitArrayLength
{
    public static Dictionary<string, int> bitArrayLengthDict = new Dictionary<string, int>();

    public static void Initialize()
    {
        // The guard makes repeated calls harmless, because Add would throw on an existing key.
        if (!bitArrayLengthDict.ContainsKey(typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName))
        {
            bitArrayLengthDict.Add(typeof(BitArrayDynamic<LicenseHoldingType>).AssemblyQualifiedName, 51);
        }
    }

    public static void SetBitArrayLengthsByColumnName(String columnName, int columnLength = -1, String path = "")
    {
        try
        {
            if (!bitArrayLengthDict.ContainsKey(columnName))
            {
                // An explicit length takes precedence over the path. Because -1 means "not given",
                // a column length of 0 is still stored as 0.
                if (columnLength != -1)
                {
                    bitArrayLengthDict.Add(columnName, columnLength);
                }
                else
                {
                    // A path that is only whitespace counts as absent and leads to the throw
                    // below.
                    if (!String.IsNullOrEmpty(path) && !String.IsNullOrWhiteSpace(path))
                    {
                        string data = File.ReadAllText(path);
                        // The length is the number of top-level array elements, so a file holding
                        // ["a","b","c"] gives 3. A file whose root is not an array makes the cast
                        // throw, and the catch below logs it.
                        var length = ((Newtonsoft.Json.Linq.JArray)Newtonsoft.Json.JsonConvert.DeserializeObject(data)).Count;
                        if (!bitArrayLengthDict.ContainsKey(columnName))
                        {
                            bitArrayLengthDict.Add(columnName, length);
                        }
                    }
                    else
                    {
                        // The catch below logs this exception, so the caller sees only a log
                        // entry.
                        throw new Exception("Specify columnLength or path of config file, preferably columnLength");
                    }
                }

            }
        }
        catch (Exception ex)
        {
            Common.Utils.Log.Exception(ex);
        }
    }

    public static int GetBitArrayLength(String columnName)
    {
        try
        {
            // A null columnName makes ContainsKey throw ArgumentNullException, which the catch
            // below turns into -1.
            if (bitArrayLengthDict.ContainsKey(columnName))
            {
                return bitArrayLengthDict[columnName];
            }
            else
            {
                return -1;
            }
        }
        catch (Exception e)
        {
            Common.Utils.Log.Enabled("columnName: "+columnName+", \n Exception: "+e.ToString());
            return -1;
        }

    }

    public static List<String> GetAllKeys()
    {
        // The keys are copied into a new list, so later registrations do not change a list already
        // returned.
        return bitArrayLengthDict.Keys.ToList();    
    }
}
