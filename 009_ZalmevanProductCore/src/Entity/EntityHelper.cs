using System;
using System.Collections.Generic;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System.Reflection;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Essentials.Reporting.Util;

namespace Zalmevan.ProductCore.Entity
{
    public class EntityHelper
    {
        /// <summary>
        /// Fetch an entity based on its type and Ids
        /// </summary>
        /// <typeparam name="T">Entity Type</typeparam>
        /// <param name="entity">Entity</param>
        /// <returns>Actual entity corresponding to the passed entity</returns>
        public static T Fetch<T>(T entity) where T : class, Zalmevan.Configurations.Entities.IEntity
        {
            return (T)Fetch(entity.GetType(), entity.Ids());
        }

        /// <summary>
        /// Fetch an entity based on its type and Ids
        /// </summary>
        /// <param name="type">Entity Type</param>
        /// <param name="ids">Entity Ids in the form of Json string</param>
        /// <returns>Actual entity corresponding to the passed entity</returns>
        public static object Fetch(Type type, string ids)
        {
            //Compose Id(s) query
            Junction idsCondJunction = new Conjunction();

            // The ids JSON must contain only id property names of the type; any other key fails
            // the dictionary lookup below.
            Dictionary<string, object> id = ids.DeserializeFromJson<Dictionary<string, object>>();
            foreach(KeyValuePair<string, object> idPair in id)
                idsCondJunction.Add(Restrictions.Eq(idPair.Key, idPair.Value.ToJsonString().DeserializeFromJsonUsingType(EntityExtension.GetIdPropertiesDictionary(type)[idPair.Key].PropertyType)));

            using(var session = DBService.GetSession(false))
            {
                // Throws if the conditions match more than one row; returns null when none match.
                return session.CreateCriteria(type).Add(idsCondJunction).UniqueResult();
            }
        }

        /// <summary>
        /// Determines whether the passed entity exists in Hibernate
        /// </summary>
        /// <param name="entity">Entity</param>
        /// <returns>Returns true if the entity exists in Hibernate, otherwise false</returns>
        public static bool IsExist<T>(T entity) where T : class, Zalmevan.Configurations.Entities.IEntity
        {
            return IsExist(entity.GetType(), entity.Ids());
        }

        /// <summary>
        /// Determines whether an entity exists in Hibernate
        /// </summary>
        /// <param name="type">Entity Type</param>
        /// <param name="ids">Entity Ids in the form of Json string</param>
        /// <returns>Returns true if the entity exists in Hibernate, otherwise false</returns>
        public static bool IsExist(Type type, string ids)
        {
           return IsExistUnderCriteria(type, ids, null);
        }

        /// <summary>
        /// Determines whether an entity exists under the passed criteria
        /// </summary>
        /// <param name="type">Entity Type</param>
        /// <param name="ids">Entity Ids in the form of Json string</param>
        /// <param name="criterion">Criteria to execute against</param>
        /// <returns>True if found, else false</returns>
        public static bool IsExistUnderCriteria(Type type, string ids, ICriterion criterion)
        {
            Junction junction = new Conjunction();

            if(criterion != null)
                junction.Add(criterion);

            Dictionary<string, object> id = ids.DeserializeFromJson<Dictionary<string, object>>();
            foreach(KeyValuePair<string, object> idPair in id)
                junction.Add(Restrictions.Eq(idPair.Key, idPair.Value.ToJsonString().DeserializeFromJsonUsingType(EntityExtension.GetIdPropertiesDictionary(type)[idPair.Key].PropertyType)));

            using(var session = DBService.GetSession(false))
            {
                // True only when exactly one row matches; zero or several matches both give false.
                return ((long)session.CreateCriteria(type).Add(junction).SetProjection(Projections.RowCountInt64()).UniqueResult() == 1);
            }
        }


        /// <summary>
        /// Used to call the generic GetCount for a type known only at run time.
        /// </summary>
        private static MethodInfo GetCountMethodInfo = typeof(EntityHelper).GetMethod("GetCount", BindingFlags.Public | BindingFlags.Static);

        public static int GetCountForType(Type mEntityType, ICriterion criterion = null)
        {
            return (int)GenericUtil.InvokeGenericMethod(GetCountMethodInfo, mEntityType, null, new object[] { criterion });
        }

        public static int GetCount<T>(ICriterion criterion = null) where T : class, IEntity
        {
            int count = 0;
            try
            {
                using (var session = DBService.GetSession(false))
                {
                    var criteria = session.CreateCriteria<T>().SetProjection(Projections.RowCount());
                    if(criterion != null)
                        criteria.Add(criterion);
                    
                    // Adds the partition condition for T before counting.
                    PartitionRecordManager.UpdatePartitionIdInCriteria<T>(criteria);

                    count = criteria.List<int>()[0];
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the count falls back to 0, so a failed query looks the
                // same as no rows.
                Log.Exception(ex, null, true);
            }
            return count;
        }

    }
}
