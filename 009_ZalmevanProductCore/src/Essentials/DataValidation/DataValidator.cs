/*
 * Turns a boolean flag column off on rows of a mapped entity, using criteria-based bulk updates.
 * CheckAndHandleInvalidValues reads the distinct values of one property and lets a caller
 * predicate sort them. It then hands a criterion to UpdateValidationFlag, which runs the update in
 * its own session. EmptyStringValidator only builds a criterion and does not touch the database.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.DataValidation
{
    public static class DataValidator
    {
        /// <summary>
        /// Sets the flag to false on every row whose value the predicate did not return true for;
        /// rows holding values it accepts are left untouched. Returns the updated row count, or 0
        /// after logging any exception.
        /// </summary>
        public static long CheckAndHandleInvalidValues<T>(string propertyName, string flagPropertyName, Func<object, bool> validatorFunc) where T : class
        {
            try
            {
                using (var session = DBService.GetSession(false))
                {
                    var list = session.CreateCriteria<T>();
                    // Grouping by the property yields each distinct value once, so the predicate
                    // runs once per value rather than once per row.
                    list.SetProjection(Projections.GroupProperty(Projections.Property(propertyName)));

                    var fileItems = list.List<object>();
                    var itemsToReset = new List<object>();

                    itemsToReset = fileItems
                        .Where(item => validatorFunc.Invoke(item))
                        .ToList();

                    ICriterion restriction = Restrictions.Not(Restrictions.In(propertyName, itemsToReset.ToArray()));
                    // SQL NOT IN never matches NULL, so null-valued rows are added back explicitly
                    // unless the predicate accepted null itself.
                    if (!itemsToReset.Contains(null))
                        restriction = Restrictions.Or(restriction, Restrictions.IsNull(propertyName));

                    return UpdateValidationFlag<T>(
                        /*restriction*/ restriction,
                        flagPropertyName);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, "Something went wrong in invalid value checking funciton!");
            }

            return 0;
        }

        /// <summary>
        /// Update given status to `flagValue`
        /// </summary>
        /// <param name="restriction">Only records matching this restriction are updated</param>
        /// <param name="flagValue">Value to be set in validation flag</param>
        public static long UpdateValidationFlag<T>(ICriterion restriction, string flagPropertyName, bool flagValue = false) where T : class
        {
            try
            {
                using (var session = DBService.GetSession(false))
                {
                    var list = session.CreateCriteria<T>();

                    list.Add(restriction);

                    // A bool interpolates as "False" or "True", so that literal text ends up in
                    // the assignment.
                    string fields = $"{flagPropertyName.CamelCaseToUnderscroreCase()} = {flagValue}";

                    return list.Update(fields);
                }
            }
            catch (Exception e)
            {
                Log.Exception(e);
            }

            return 0;
        }

        public static ICriterion EmptyStringValidator(string propertyName)
        {
            return Restrictions.Or(
                Restrictions.IsNull(propertyName),
                Restrictions.Eq(propertyName, string.Empty));
        }
    }
}
