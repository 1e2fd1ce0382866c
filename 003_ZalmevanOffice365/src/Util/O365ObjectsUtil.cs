/*
 * Loads Office 365 directory entities from the database through NHibernate criteria queries scoped
 * to one tenant. GetObject turns away the Link type and defers to GetDirectoryObject, which
 * queries the entity class mapped to the given DirectoryObjectType by objectId and tenantId.
 * GetDirectoryLink queries the Link class by all four link keys. Each query opens its own session
 * and returns the first row found, or null when nothing matches or any exception is thrown and
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment;
using Zalmevan.Office365.Operations.LocalCache;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.Office365.Constants;

namespace Zalmevan.Office365.Util
{
    public class O365ObjectsUtil
    {
        
        public static Object GetObject(int tenantId, Guid objectGuid, DirectoryObjectType objectType)
        {
            // Links are keyed by tenant, association type, source and target rather than by a
            // single object GUID, and are fetched through GetDirectoryLink.
            if (objectType == DirectoryObjectType.Link)
                return null;

            return GetDirectoryObject(tenantId, objectGuid, objectType);
        }

        public static Object GetDirectoryObject(int tenantId, Guid objectGuid, DirectoryObjectType objectType)
        {
            try
            {
                using (var session = DBService.GetSession(false))
                {
                    // The criteria names the mapped class by its assembly-qualified name. If
                    // several rows match, only the first in list order is returned.
                    var result = session.CreateCriteria(objectType.classType.AssemblyQualifiedName)
                        .Add(Restrictions.Eq("objectId", objectGuid))
                        .Add(Restrictions.Eq("tenantId", tenantId))
                        .List<object>();

                    if (result != null && result.Count > 0)
                    {
                        return result[0];
                    }
                    else
                    {
                        Log.Error($"Object not found Tenant:{tenantId} Type:{objectType} Id:{objectGuid}");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(objectType.name, objectGuid));
                // Also writes the current call stack through Log.Enabled, alongside the logged
                // exception.
                Log.Enabled(Environment.StackTrace);
            }
            return null;
        }

        public static object GetDirectoryLink(int tenantId, int associationType, Guid sourceObjectId, Guid targetObjectId)
        {
            try
            {
                using (var session = DBService.GetSession(false))
                {
                    var dic = new Dictionary<string, object>()
                    {
                        {"tenantId", tenantId},
                        {"associationType", associationType},
                        {"sourceObjectId", sourceObjectId},
                        {"targetObjectId", targetObjectId},
                        
                    };
                    var result = session.CreateCriteria(DirectoryObjectType.Link.classType.AssemblyQualifiedName)
                        .Add(Restrictions.AllEq(dic))

                        .List<object>();

                    // Unlike GetDirectoryObject, a missing link is not logged; the method simply
                    // returns null.
                    if (result != null && result.Count > 0)
                    {
                        if(AppConfig.IsDebugMode)
                            Log.Enabled($"Retrieving DirectoryLink : {associationType} - {sourceObjectId} - {targetObjectId}");
                        return result[0];
                    }
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, Log.GetParamInfo(tenantId, associationType, sourceObjectId, targetObjectId));
            }
            return null;
        }
    }

}
