/*
 * Looks up persisted Active Directory objects through NHibernate. GetObject simply forwards to
 * GetDirectoryObject. GetDirectoryObject builds a criteria query on the mapped class named by the
 * object type and filters it by object GUID and tenant id. Missing objects and exceptions are
 * logged and come back as null, so callers must check the result.
 */
using System;
using System.Collections.Generic;
using ActiveDirectory.Constants;
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;

namespace Zalmevan.ActiveDirectory.Util
{
    public class ADObjectsUtil
    {
        public static dynamic GetObject(int tenantId,
            Guid objectGuid,
            ADDirectoryObjectType objectType)
        {
            return GetDirectoryObject(tenantId, objectGuid, objectType);
        }

        public static dynamic GetDirectoryObject(int tenantId,
            Guid objectGuid,
            ADDirectoryObjectType objectType)
        {
            try
            {
                using (var session = DBService.GetSession())
                {
                    // AssemblyQualifiedName lets one method query any mapped directory object
                    // class. The result is dynamic, so callers must treat it as the type matching
                    // objectType.
                    var dirObjects = session.CreateCriteria(objectType.classType.AssemblyQualifiedName)
                        .Add(Restrictions.Eq(nameof(ADDirectoryObject.ObjectGuid), objectGuid))
                        .Add(Restrictions.Eq(nameof(ADDirectoryObject.TenantId), tenantId))
                        .List<dynamic>();

                    // If several rows match the GUID and tenant, only the first in the list is
                    // returned, and the query sets no order.
                    if (dirObjects != null && dirObjects.Count > 0)
                    {
                        return dirObjects[0];
                    }
                    
                    Log.Error($"Object not found Tenant:{tenantId} Type:{objectType} Id:{objectGuid}");
                }
            }
            catch (Exception exception)
            {
                Log.Exception(exception, Log.GetParamInfo(objectType.name, objectGuid));
                Log.Enabled(Environment.StackTrace);
            }

            return null;
        }

        public static dynamic GetDirectoryLink(int tenantId,
            int associationType,
            Guid sourceObjectId,
            Guid targetObjectId)
        {
            try
            {
                using (DBService.GetSession())
                {
                    var parameters = new Dictionary<string, dynamic>()
                    {
                        {nameof(ADDirectoryObject.TenantId), tenantId},
                        {"associationType", associationType},
                        {"sourceObjectId", sourceObjectId},
                        {"targetObjectId", targetObjectId}
                    };

                    Log.Error("LinkObject not found {0}".FormatWith(Log.GetParamInfo(tenantId, associationType, sourceObjectId, targetObjectId)));
                }
            }
            catch (Exception exception)
            {
                // Exceptions are logged together with all four arguments, and the method then
                // returns null.
                Log.Exception(exception, Log.GetParamInfo(tenantId, associationType, sourceObjectId, targetObjectId));
            }

            return null;
        }
    }
}
