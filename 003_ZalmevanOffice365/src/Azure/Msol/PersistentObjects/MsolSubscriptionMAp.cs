/*
 * Holds the storage table name, resolved once from the subscription type and returned by
 * MsolSubscription.GetTableName.
 */
using Zalmevan.Office365.Azure.Msol.PersistentObjects;

namespace Zalmevan.Office365.Azure.Msol.PersistentObjects;

public class MsolSubscriptionMap
{
    public static string tableName = MsolDirectoryObject.GetTableName(typeof(MsolSubscription));
}
