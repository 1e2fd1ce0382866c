using Zalmevan.Common.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using Zalmevan.Office365.Mgmt.Functions.SharePoint;
using Zalmevan.Office365.Mgmt.Functions.SharePoint.Helper;
using Microsoft.SharePoint.Client;
using Zalmevan.Office365.Operations.SharePointCloudStorage.Operations.CamlQuery;

namespace Zalmevan.Office365.Operations.SharePointCloudStorage.Operations
{
    /// <summary>
    /// Operations related to SharePoint lists
    /// </summary>
    public class SharePointListDataManager
    {
        private string _listName;

        private SiteLevelListManagement siteLevelListManagement { set; get; }

        private string listName
        {
            get
            {
                // Falls back to the name derived from the record type when no explicit list name
                // was given, so the list it resolves to depends on which type was set last.
                return _listName ?? SpoStorageHelper.GetListName(type);
            }
        }

        /// <summary>
        /// Set by every public read or write before the list name is resolved; one instance used
        /// for two record types switches lists between calls.
        /// </summary>
        private Type type { set; get; }

        #region Initialization

        /// <summary>
        /// Initializes a new instance of the <see cref="SharePointListDataManager" /> class.
        /// </summary>
        /// <param name="cloudId">The cloud identifier.</param>
        /// <param name="listName">Name of the list.</param>
        public SharePointListDataManager(int cloudId, string listName = null)
        {
            var info = SpoStorageHelper.GetSpoStorageInfo(cloudId);
            Initialize(info.SiteTenantId, info.SiteUrl, listName);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SharePointListDataManager" /> class.
        /// </summary>
        /// <param name="siteLevelListManagement">The site level list management.</param>
        /// <param name="listName">Name of the list.</param>
        public SharePointListDataManager(SiteLevelListManagement siteLevelListManagement, string listName = null)
        {
            this.siteLevelListManagement = siteLevelListManagement;
            // Explicit list names are converted from camel case to underscore case, the same
            // conversion the generator applies when it creates lists.
            if (listName != null) _listName = StringUtil.CamelCaseToUnderscroreCase(listName);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SharePointListDataManager" /> class.
        /// </summary>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <param name="siteUrl">Name of the site.</param>
        /// <param name="listName">Name of the list.</param>
        public SharePointListDataManager(int tenantId, string siteUrl, string listName = null)
        {
            Initialize(tenantId, siteUrl, listName);
        }

        /// <summary>
        /// Initializes the specified tenant identifier.
        /// </summary>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <param name="siteUrl">Name of the site.</param>
        /// <param name="listName">Name of the list.</param>
        private void Initialize(int tenantId, string siteUrl, string listName = null)
        {
            siteLevelListManagement = new SiteLevelListManagement(tenantId, siteUrl);
            if (listName != null) _listName = StringUtil.CamelCaseToUnderscroreCase(listName);
        }

        #endregion Initialization

        /// <summary>
        /// deprecated. Use GetItems(ICamlQueryCriterion[] criteria)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="criteria"></param>
        /// <returns></returns>
        public T GetFirstItem<T>(ICamlQueryCriterion[] criteria) where T : new()
        {
            return GetItems<T>(criteria).FirstOrDefault();
        }

        /// <summary>
        /// Gets the items.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="criteria">The criteria.</param>
        /// <returns></returns>
        public List<T> GetItems<T>(ICamlQueryCriterion[] criteria) where T : new()
        {
            // Must be set before the list name is read on the next line, because a derived list
            // name comes from this type.
            type = typeof(T);
            CamlQueryBuilder queryGenerator = CamlQueryBuilder.CreateBuilder(criteria);
            var camlQuery = queryGenerator.BuildQuery();

            ListItemCollection listItems = siteLevelListManagement.GetListItemUsingQuery(listName, camlQuery);
            // An empty or null item collection yields an empty list, never null.
            return GetConvertedObjects<T>(listItems);
        }

        /// <summary>
        /// Gets all items.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public List<T> GetAllItems<T>() where T : new()
        {
            type = typeof(T);
            ListItemCollection listItems = siteLevelListManagement.GetAllListItemsFromDefaultView(listName);
            return GetConvertedObjects<T>(listItems);
        }

        #region Create

        /// <summary>
        /// Bulk inserts the specified object.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public bool BulkInsert<T>(List<T> obj)
        {
            try
            {
                bool status = true;
                foreach (var item in obj)
                {
                    // Keeps inserting after a failure; the result is true only if every item was
                    // inserted. An empty input list returns true.
                    status &= Insert(item);
                }
                return status;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Inserts the specified object.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public bool Insert(object obj)
        {
            try
            {
                // The list name can depend on the runtime type, so this must precede any use of
                // the list name.
                type = obj.GetType();

                var properties = new Dictionary<string, object>();

                foreach (var prop in obj.GetType().GetProperties())
                {
                    // Properties marked to be ignored have no column in the list, so sending them
                    // would target a column the generator never created.
                    if (prop.GetCustomAttribute<IgnoreColumnAttribute>() != null)
                    {
                        continue;
                    }
                    properties.Add(prop.Name, prop.GetValue(obj));
                }

                siteLevelListManagement.CreateListItem(listName, properties);
                // Only when this call runs is the queued creation sent to the server; its result
                // is returned, and a thrown failure is logged, returning false.
                return siteLevelListManagement.Execute();
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        #endregion

        #region update


        /// <summary>
        /// Bulks the update.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public bool BulkUpdate<T>(List<T> obj)
        {
            try
            {
                bool status = true;
                foreach (var item in obj)
                {
                    // Keeps updating after a failure; the result is true only if every update
                    // succeeded. An item with no match counts as success.
                    status &= Update(item);
                }
                return status;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Updates the specified object.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public bool Update(object obj)
        {
            try
            {
                type = obj.GetType();
                var camlQuery = GetRequiredPropCamlQuery(obj);
                var result = siteLevelListManagement.GetListItemUsingQuery(listName, camlQuery);
                // A failed query returns here instead of being treated as "no matching item".
                if (result == null)
                {
                    Log.Error($"Failed to query the SharePoint list {listName}, so the item could not be updated.");
                    return false;
                }

                var item = result.FirstOrDefault();
                // When no item matches the key properties nothing is changed, yet the method still
                // returns true.
                if (item != null)
                {
                    var properties = new Dictionary<string, object>();
                    foreach (var prop in obj.GetType().GetProperties())
                    {
                        if (prop.GetCustomAttribute<IgnoreColumnAttribute>() != null)
                        {
                            continue;
                        }
                        properties.Add(prop.Name, prop.GetValue(obj));
                    }
                    // Updates the first item matching the key properties; if several items share
                    // the same key values, the others are left unchanged.
                    siteLevelListManagement.UpdateListItem(listName, properties, item.Id);
                    return siteLevelListManagement.Execute();
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        #endregion update

        /// <summary>
        /// Inserts or updates the specified object.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public bool InsertOrUpdate(object obj)
        {
            try
            {
                type = obj.GetType();
                var camlQuery = GetRequiredPropCamlQuery(obj);
                var result = siteLevelListManagement.GetListItemUsingQuery(listName, camlQuery);
                if (result == null)
                {
                    // Only a null query result blocks the insert; an empty result means no
                    // existing item and falls through to insert.
                    Log.Error($"Failed to query the SharePoint list {listName}, so the item was neither updated nor inserted (inserting blindly could create duplicates).");
                    return false;
                }

                var item = result.FirstOrDefault();
                if (item != null)
                {
                    var properties = new Dictionary<string, object>();
                    foreach (var prop in obj.GetType().GetProperties())
                    {
                        if (prop.GetCustomAttribute<IgnoreColumnAttribute>() != null)
                        {
                            continue;
                        }
                        properties.Add(prop.Name, prop.GetValue(obj));
                    }

                    siteLevelListManagement.UpdateListItem(listName, properties, item.Id);
                    // As in Update, the result of executing the queued change is returned to the
                    // caller.
                    return siteLevelListManagement.Execute();
                }

                // Insert sets the type again and sends its own request, so the record is written
                // once and only when no item matched.
                return Insert(obj);
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Bulk deletes the specified objects.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public bool BulkDelete<T>(List<T> obj)
        {
            try
            {
                bool status = true;
                foreach (var item in obj)
                {
                    // Keeps deleting after a failure; a missing item counts as success, and the
                    // result is true only if every delete succeeded.
                    status &= Delete(item);
                }
                return status;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Deletes the specified object.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public bool Delete(object obj)
        {
            try
            {
                type = obj.GetType();
                var camlQuery = GetRequiredPropCamlQuery(obj);
                // Unlike Update, a null query result here throws inside the try block and is
                // reported as false.
                var result = siteLevelListManagement.GetListItemUsingQuery(listName, camlQuery).FirstOrDefault();
                // Only the first matching item is deleted, and a missing item still counts as
                // success.
                if (result != null)
                {
                    siteLevelListManagement.DeleteListItem(listName, result.Id);
                    siteLevelListManagement.Execute();
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Deletes the bulk objects.
        /// </summary>
        /// <param name="listItemCriteria">The list item criteria.</param>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public bool DeleteBulkObjects(ICamlQueryCriterion[] listItemCriteria, Type type)
        {
            try
            {
                // The explicit type decides the list name, since there is no record object to take
                // it from.
                this.type = type;
                CamlQueryBuilder queryGenerator = CamlQueryBuilder.CreateBuilder(listItemCriteria);
                var camlQuery = queryGenerator.BuildQuery();
                var queryOutput = siteLevelListManagement.GetListItemUsingQuery(listName, camlQuery);
                foreach (var item in queryOutput)
                {
                    siteLevelListManagement.DeleteListItem(listName, item.Id);
                    // Each deletion is sent separately, so a failure partway leaves the earlier
                    // items deleted and returns false.
                    siteLevelListManagement.Execute();
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        #region Private Methods

        /// <summary>
        /// Gets the converted objects.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="listItems">The list items.</param>
        /// <returns></returns>
        private List<T> GetConvertedObjects<T>(ListItemCollection listItems) where T : new()
        {
            var objects = new List<T>();
            if (listItems != null)
            {
                foreach (var item in listItems)
                {
                    objects.Add(ConvertListItemToObject<T>(item));
                }
            }

            return objects;
        }

        /// <summary>
        /// Ignored properties are skipped by name lookup, and each property is handled on its own
        /// so one bad column does not stop the rest.
        /// </summary>
        private T ConvertListItemToObject<T>(ListItem listItem) where T : new()
        {
            T instance = new T();
            foreach (var prop in typeof(T).GetProperties())
            {
                try
                {
                    if (prop.GetCustomAttribute<IgnoreColumnAttribute>() != null)
                    {
                        continue;
                    }
                    // Columns are looked up by property name, matching the names the generator
                    // used when creating them.
                    var column = listItem[prop.Name];
                    if (column != null)
                    {
                        if (prop.PropertyType.IsEnum)
                        {
                            // Enums are stored as their numeric position because the generator
                            // creates enum columns as Number columns.
                            int position = Convert.ToInt32(column);
                            // Values outside the enum's defined set are logged and leave the
                            // property at its default.
                            if (Enum.IsDefined(prop.PropertyType, position))
                            {
                                object enumValue = Enum.ToObject(prop.PropertyType, position);
                                prop.SetValue(instance, enumValue);
                            }
                            else
                            {
                                Log.Error($"Invalid enum position for property {prop.Name}");
                            }
                        }
                        else
                        {
                            // Assigned without conversion, so the property type must accept the
                            // type the client returns for that column.
                            prop.SetValue(instance, column);
                        }
                    }
                }
                catch (ArgumentException ex)
                {
                    // Properties with no setter raise this message and are skipped silently; other
                    // argument errors are logged.
                    if (!ex.Message.Contains("Property set method not found"))
                        Log.Exception(ex);
                }
                catch (Exception ex)
                {
                    Log.Exception(ex, $"Error occured while processing the {prop.Name} property");
                }
            }

            return instance;
        }

        /// <summary>
        /// Gets the required props.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        private List<PropertyInfo> GetRequiredProps(Type type)
        {
            try
            {
                List<PropertyInfo> required = new List<PropertyInfo>();
                // A class-level list of key names takes precedence; otherwise properties marked
                // with the Required annotation form the key.
                RequiredPropertiesAttribute attribute = type.GetCustomAttribute<RequiredPropertiesAttribute>();

                if (attribute != null)
                {
                    //Get all the properties defined by the attribute
                    foreach (var property in attribute.PropertyNames)
                    {
                        // A name matching no public property adds null here, which fails later
                        // when its value is read.
                        var prop = type.GetProperty(property);
                        required.Add(prop);
                    }
                }
                else
                {
                    //Get all the properties with required annotation
                    foreach (var prop in type.GetProperties())
                    {
                        var requirement = prop.GetCustomAttribute<RequiredAttribute>();
                        if (requirement != null)
                        {
                            required.Add(prop);
                        }
                    }
                }
                return required;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // Returns null on failure, so callers iterating the result will throw.
                return null;
            }
        }

        /// <summary>
        /// Gets the required property caml query.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        private string GetRequiredPropCamlQuery(object obj)
        {
            List<ICamlQueryCriterion> criteria = new List<ICamlQueryCriterion>();
            var requiredProps = GetRequiredProps(obj.GetType());

            foreach (var prop in requiredProps)
            {
                var equals = new EqualityCriterion(prop.Name, prop.GetValue(obj));
                criteria.Add(equals);
            }

            // All key properties must match. With no key properties the criterion is empty, and
            // which items it selects depends on the query builder.
            AndCriterion and = new AndCriterion(criteria.ToArray());
            var queryBuilder = CamlQueryBuilder.CreateBuilder(new ICamlQueryCriterion[] { and });
            return queryBuilder.BuildQuery();
        }

        #endregion
    }
}
