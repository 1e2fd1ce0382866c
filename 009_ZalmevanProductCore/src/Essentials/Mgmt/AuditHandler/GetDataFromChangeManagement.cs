/*
 * Turns one change record, given as attribute-id/value pairs, into the fields needed to find the
 * attribute's earlier value in a snapshot table. The constructor resolves each id to an attribute
 * name and fills tenant, object id, object type, workload and time. Mailbox and User models use
 * their own rules to resolve the object id. DB first looks for an exact creation-time match and
 * then falls back to the newest snapshot near that time. GetUserIdFromUPN is a separate static
 * lookup of a user's object id by principal name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;

using NHibernate.Criterion;

namespace Zalmevan.ProductCore.Essentials.Mgmt.AuditHandler
{
    public class GetDataFromChangeManagement
    {
        public static Dictionary<string, string> persistentModelInfo;
        public int tenant_id;
        public Guid object_id;
        public string workload;
        public string attribute_name;
        public DateTime dateTime;
        public string object_type;
        public string persistentModel;

        /// <summary>
        /// Keys of objectdetail must be attribute ids as decimal text; int.Parse throws on anything
        /// else.
        /// </summary>
        public GetDataFromChangeManagement(Dictionary<string, object> objectdetail, string changedValue, string persistentModel)
        {
            attribute_name = changedValue;
            this.persistentModel = persistentModel;
            Type type = ReportConfigCache.GetPersistentModelType(persistentModel);
            foreach (KeyValuePair<string, object> pair in objectdetail)
            {
                string name = AttributesCache.GetAttributeByAttributeId(int.Parse(pair.Key)).attributeName;
                if (name == "TenantId")
                    tenant_id = int.Parse(pair.Value.ToString());

                else if (name == "ObjectId" || name =="originalObjectId")
                {
                    // The value is read as a user GUID and the matching mailbox row supplies the
                    // Guid. Any failure, such as a bad GUID or no row, is swallowed, leaving
                    // object_id at its default while object_type is already "Guid".
                    if (persistentModel == "Mailbox")
                    {
                        try
                        {
                            object_type = "Guid";
                            dynamic obj = DBService.FetchDatabaseItemsForType(type, Restrictions.Eq("UserId", Guid.Parse(pair.Value.ToString()))).FirstOrDefault();
                            object_id = obj.Guid;
                        }
                        catch { }
                    }
                    else if (persistentModel == "User")
                    {
                        // The value may be a GUID or a user principal name. If Guid.Parse throws,
                        // the row with that principal name is fetched and its id parsed; errors in
                        // that fallback are not caught. For models other than Mailbox and User,
                        // object_id and object_type remain at their defaults.
                        object_type = "ObjectId";
                        try
                        {
                            object_id = Guid.Parse(pair.Value.ToString());
                        }
                        catch (Exception)
                        {
                            dynamic obj = DBService.FetchDatabaseItemsForType(type, Restrictions.Eq("userPrincipalName", pair.Value.ToString())).FirstOrDefault();
                            object_id = Guid.Parse(obj.id.ToString());
                        }
                    }

                }
                else if (name == "Workload")
                    workload = pair.Value.ToString();

                else if (name == "CreationTime")
                    dateTime = (DateTime)pair.Value;
            }
        }

        public object DB()
        {
            Type type = ReportConfigCache.GetPersistentModelType(GetPersistentModel());
            dynamic value;
            try
            {
                // The first attempt matches tenant, object, exact creation time and attribute name
                // together.
                value = DBService.FetchDatabaseItemsForType(type, Restrictions.And(
                Restrictions.And(Restrictions.Eq("TenantId", tenant_id), Restrictions.Eq(object_type, object_id)),
                Restrictions.And(Restrictions.Eq("creationTime", dateTime), Restrictions.Eq("attributeName", attribute_name)))
                ).FirstOrDefault();

                if (value == null)
                {
                    // The fallback drops the creation-time match and takes snapshots up to 15
                    // minutes after the change, newest first. A change at 10:00 picks the latest
                    // snapshot at or before 10:15.
                    var qus = Restrictions.And(
                            Restrictions.And(Restrictions.Eq("TenantId", tenant_id), Restrictions.Eq(object_type, object_id)),
                            Restrictions.And(Restrictions.Eq("attributeName", attribute_name), Restrictions.Le("snapshotTime", dateTime.Add(new TimeSpan(0, 15, 0))))
                            );
                    var order = new List<NHibernate.Criterion.Order>(new NHibernate.Criterion.Order[] { NHibernate.Criterion.Order.Desc("snapshotTime") });

                    value = DBService.FetchDatabaseItemsForType(type, qus, order).FirstOrDefault();
                }
                // If both queries find nothing, reading previousValue on a null dynamic throws;
                // the catch logs it and the method returns null.
                return value.previousValue;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
            return null;
        }

        public static Guid GetUserIdFromUPN(string upn)
        {
            upn = "[\r\n  \"" + upn.Trim() + "\"\r\n]";
            Type type = ReportConfigCache.GetPersistentModelType("M365_M365User_Snapshot");
            dynamic value = DBService.FetchDatabaseItemsForType(type, Restrictions.And(Restrictions.Eq("attributeName", "UserPrincipalName"), Restrictions.Eq("previousValue", upn))).FirstOrDefault();
            if (value != null)
            {
                // The first match's ObjectId is returned, or Guid.Empty when no row matches; a
                // null upn throws at Trim.
                return value.ObjectId;
            }
            return Guid.Empty;
        }

        public string GetPersistentModel()
        {
            return "";
        }
    }
}
