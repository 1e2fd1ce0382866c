/*
 * Holds the storage table name, resolved once from the password policy type.
 */
namespace Zalmevan.Office365.Azure.Msol.PersistentObjects;

public class MsolPasswordPolicyMap
{
    public static string tableName = MsolDirectoryObject.GetTableName(typeof(MsolPasswordPolicy));
}
