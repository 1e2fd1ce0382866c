/*
 * Builds the pick list for one dynamic scope: it fetches every row of the delegation control's
 * data source and maps each row's display label to its id value. The constructor resolves the
 * delegation control and the id property name once, and every later call depends on them.
 * GetDisplayList keeps labels unique by adding the hint property to rows whose names clash. It
 * uses the two label helpers and tracks which rows already produced each entry, so it can rewrite
 * an earlier entry when a later row clashes with it.
 */
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Transform;
using NHibernate;
using NHibernate.Type;

namespace Zalmevan.ProductCore.Essentials.Delegation.DynamicScope
{
    /// <summary>
    /// Per-scope settings held by DynamicScopeManager. The field values stay fixed once the
    /// constructor has run.
    /// </summary>
    public class DynamicScopeConfiguration
    {
        public int delegationId;
        public string displayName;
        public string? idPropertyRef;
        public string? namePropertyRef;
        public string? hintPropertyRef;
        public Func<ICriterion> defaultCriteria;
        private DelegationControl delegationControl;

        /// <summary>
        /// The id property comes from the control's "&lt;name&gt;:id" global attribute and is not
        /// taken from the caller. namePropertyRef is both the label and the sort key, so it must be
        /// a property of the data source.
        /// </summary>
        public DynamicScopeConfiguration(int delegationId, string displayName, string namePropertyRef, string? hintPropertyRef, Func<ICriterion>? defaultCriteria=null)
        {
            this.delegationId= delegationId;
            this.displayName= displayName;
            this.delegationControl = DelegationManager.GetDelegationControl(delegationId);
            this.idPropertyRef = GlobalAttributeReference.Get(delegationControl.dataSource, delegationControl.name + ":id").attributeName;
            this.namePropertyRef = namePropertyRef;
            this.hintPropertyRef = hintPropertyRef;
            this.defaultCriteria = defaultCriteria;
        }
        /// <summary>
        /// Returns label to id, sorted by lower-cased name. A name shared by several rows is
        /// replaced by "name - hint" for each of them. For example, two "Sales" rows with ids 7 and
        /// 9 and hints "HQ" and "Branch" give "Sales - HQ"→7 and "Sales - Branch"→9. Any exception
        /// is logged, and the entries built so far are returned.
        /// </summary>
        public Dictionary<string, object> GetDisplayList()
        {
            Dictionary<string, object> data = new();
            // Maps each stored id value back to its row, so an earlier entry can be rebuilt with
            // its hint when a clash appears later.
            Dictionary<object, object> itemById = new();
            // Remembers names already seen twice. A third row with that name no longer finds the
            // plain key in data and must still be given a hint.
            HashSet<string> duplicateNames = new();
            try
            {
                List<Order> order;
                using (FeatureContext.CanSkipFeatureValidation())
                {
                    // Sorting on lower(name) makes the order ignore case.
                    order = new List<Order>()
                    {
                        Order.Asc(Projections.SqlFunction("lower", NHibernateUtil.String, Projections.Property(namePropertyRef)))
                    };
                        foreach (object item in DBService.FetchDatabaseItemsForType(delegationControl.dataSource, defaultCriteria?.Invoke(), order)) 
                        {
                            ExceptionUtil.Try(() =>
                            {
                                KeyValuePair<string, object> keyValuePair = GetDisplayObject(item);
                                // A clash with a plain entry: rebuild the earlier row's entry
                                // under its hinted label, then hint the current row as well.
                                if (data.ContainsKey(keyValuePair.Key))
                                {
                                    duplicateNames.Add(keyValuePair.Key);
                                    string key = keyValuePair.Key;
                                    keyValuePair = GetDisplayObjectWithHint(itemById[data[keyValuePair.Key]]);
                                    data.Remove(key);
                                    data[keyValuePair.Key] = keyValuePair.Value;
                                    keyValuePair = GetDisplayObjectWithHint(item);
                                }
                                else if (duplicateNames.Contains(keyValuePair.Key))
                                {
                                    keyValuePair = GetDisplayObjectWithHint(item);
                                }

                                data.Add(keyValuePair.Key, keyValuePair.Value);
                                // Keyed by id value, so a later clash can find this row through
                                // data[label].
                                itemById.Add(keyValuePair.Value, item);
                            });
                        }
                }

            }
            catch (Exception e)
            {
                Log.Exception(e);
            }
            return data;
        }

        private KeyValuePair<string, object> GetDisplayObject(object item)
        {
            var descriptionCollection = PropertyDescriptorCollectionCache.Get(delegationControl.dataSource);
            object value = descriptionCollection[idPropertyRef].GetValue(item);
            string? label = descriptionCollection[namePropertyRef].GetValue(item)?.ToString();
            return new KeyValuePair<string, object>(label, value);
        }
        private KeyValuePair<string, object> GetDisplayObjectWithHint(object item)
        {
            var descriptionCollection = PropertyDescriptorCollectionCache.Get(delegationControl.dataSource); 
            object value = descriptionCollection[idPropertyRef].GetValue(item);
            string? label = descriptionCollection[namePropertyRef].GetValue(item)?.ToString();
            // With no hint property, the plain label is returned unchanged.
            label = hintPropertyRef != null ? $"{label} - {descriptionCollection[hintPropertyRef].GetValue(item)}" : label;
            return new KeyValuePair<string, object>(label, value);
        }

    }
}
