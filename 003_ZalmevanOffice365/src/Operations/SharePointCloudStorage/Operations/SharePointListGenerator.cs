/*
 * Creates or extends a SharePoint list so that its columns mirror the public instance properties
 * of an entity type. Generate resolves the list name and creates the list if it is absent. For
 * each property not marked IgnoreColumn, it maps the CLR type to a SharePoint field type, asks
 * IsRequired, and adds the column. Which columns are required comes from either a class-level
 * RequiredProperties attribute or per-property Required annotations, tracked through the
 * requiredProps and isRequiredPropsNoted state.
 */
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Mgmt.Functions.SharePoint.Helper;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace Zalmevan.Office365.Operations.SharePointCloudStorage.Operations
{
    /// <summary>
    /// Used to generate the list under storage cloud
    /// </summary>
    public class SharePointListGenerator
    {
        /// <summary>
        /// Connection to the storage cloud chosen at construction; every list and column call goes
        /// through it.
        /// </summary>
        private SharePointCloudPlatform sharePointCloud { get; }

        /// <summary>
        /// Properties named by an entity's RequiredProperties attribute, filled by IsRequired and
        /// checked with Contains; created empty here and only appended to afterwards.
        /// </summary>
        private List<PropertyInfo> requiredProps { get; set; }

        /// <summary>
        /// Set once the class-level attribute has been read during a Generate pass, so its
        /// properties are collected only once per pass.
        /// </summary>
        private bool isRequiredPropsNoted { get; set; }

        public SharePointListGenerator(int sharePointCloudId)
        {
            sharePointCloud = new SharePointCloudPlatform(sharePointCloudId);
            requiredProps = new List<PropertyInfo>();
        }

        /// <summary>
        /// Generates the specified entity type.
        /// </summary>
        /// <param name="entityType">Type of the entity.</param>
        /// <param name="hide">if set to <c>true</c> [hide].</param>
        /// <returns></returns>
        public bool Generate(Type entityType, bool hide = false)
        {
            // The list name is derived from the entity type, then normalized in the overload below
            // like an explicit name.
            return Generate(SpoStorageHelper.GetListName(entityType), entityType, hide);
        }

        /// <summary>
        /// Generates the specified list name.
        /// </summary>
        /// <param name="listName">Name of the list.</param>
        /// <param name="entityType">Type of the entity.</param>
        public bool Generate(string listName, Type entityType, bool hide = false)
        {
            try
            {
                // Names are converted from camel case to underscore case before any lookup or
                // creation, as SharePointListDataManager does, so both resolve the same list.
                listName = StringUtil.CamelCaseToUnderscroreCase(listName);
                if (!sharePointCloud.IsListAvailable(listName))
                {
                    // A failed creation is only logged; the column loop below still runs.
                    if (sharePointCloud.CreateList(listName, ListTemplateType.GenericList, null))
                    {
                        Log.Info($"SharePoint list created, ListName:{listName}, TenantId:{sharePointCloud.SpoStorageInfo.SiteTenantId}, SiteUrl:{sharePointCloud.SpoStorageInfo.SiteUrl}");
                        // The template's built-in Title column is made optional and its LinkTitle
                        // link is removed from the default view, so items can be saved without a
                        // Title value.
                        sharePointCloud.AddOrRemoveRequiredInColumn(listName, "Title", false);
                        sharePointCloud.AddOrRemoveColumnInDefaultView(listName, "LinkTitle", false);
                    }
                    else
                        Log.Error("Some unknown error occur, While creating the list. Name:" + listName);
                }

                // Resetting the flag makes IsRequired read the class-level attribute again for
                // this entity type.
                isRequiredPropsNoted = false;
                var properties = entityType.GetProperties(BindingFlags.Instance | BindingFlags.Public);
                foreach (PropertyInfo property in properties)
                {
                    //Should skip the column creation
                    if (property.GetCustomAttribute<IgnoreColumnAttribute>() != null)
                    {
                        continue;
                    }

                    string columnName = property.Name;
                    string columnType = GetSharePointColumnType(property.PropertyType);
                    // Example: with [RequiredProperties("Id")] on the class, only Id is required;
                    // without that attribute, each property's own [Required] decides.
                    bool isRequired = IsRequired(property, entityType);

                    CreateSharePointColumn(listName, columnName, columnType, isRequired);
                }

                // Hiding runs only when requested; passing false never unhides an existing list.
                if (hide) sharePointCloud.HideOrUnhideTheList(listName, hide);
                return true;
            }
            catch (Exception e)
            {
                // Any failure, including one rethrown by IsRequired, is logged and reported as
                // false.
                Log.Exception(e);
                return false;
            }
        }


        /// <summary>
        /// Registers the additional fields elements.
        /// </summary>
        /// <param name="propertyInfo">The property information.</param>
        /// <param name="fields">The fields.</param>
        public void RegisterAdditionalFieldsElements(PropertyInfo propertyInfo, FieldElements fields)
        {
        }

        /// <summary>
        /// Gets the type of the share point column.
        /// </summary>
        /// <param name="propertyType">Type of the property.</param>
        /// <returns></returns>
        public static string GetSharePointColumnType(Type propertyType)
        {
            // Lookup is by exact type, so int? or long is not found and falls through to Text,
            // while any enum becomes Number so its integer value can be stored.
            Dictionary<Type, FieldType> typeMap = new Dictionary<Type, FieldType>
            {
                { typeof(string), FieldType.Text },
                { typeof(int), FieldType.Integer },
                { typeof(bool), FieldType.Boolean },
                { typeof(DateTime), FieldType.DateTime },
                { typeof(double), FieldType.Number },
                { typeof(decimal), FieldType.Currency },
                { typeof(Uri), FieldType.URL },
                { typeof(Guid), FieldType.Guid }
            };

            if (typeMap.TryGetValue(propertyType, out FieldType correspondingType))
            {
                // The FieldType name is returned, e.g. "Integer" for int, which
                // CreateSharePointColumn compares with an existing field's FieldTypeKind.
                return correspondingType.ToString();
            }
            else if (propertyType.IsEnum)
            {
                return FieldType.Number.ToString();
            }
            else return FieldType.Text.ToString();
        }

        /// <summary>
        /// Check, is the property defined with required
        /// </summary>
        /// <param name="property"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        private bool IsRequired(PropertyInfo property, Type entity)
        {
            try
            {
                // When the class has a RequiredProperties attribute, the first property checked
                // fills requiredProps and sets the flag, and later properties are answered from
                // that list alone.
                if (!isRequiredPropsNoted)
                {
                    RequiredPropertiesAttribute attribute = entity.GetCustomAttribute<RequiredPropertiesAttribute>();
                    if (attribute != null)
                    {
                        isRequiredPropsNoted = true;
                        //Get all the properties defined by the attribute
                        foreach (var prop in attribute.PropertyNames)
                        {
                            var requiredProp = entity.GetProperty(prop);
                            requiredProps.Add(requiredProp);
                        }
                    }

                    else
                    {
                        // Without the class attribute the flag stays false, so each property is
                        // judged only by its own Required annotation.
                        var requirement = property.GetCustomAttribute<RequiredAttribute>();
                        if (requirement != null)
                        {
                            return true;
                        }
                        return false;
                    }
                }

                if (requiredProps.Contains(property)) return true;
                return false;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                // Rethrowing stops the whole column loop in Generate, whose handler returns false.
                throw e;
            }
        }

        /// <summary>
        /// Creates the share point column.
        /// </summary>
        /// <param name="listName">The list.</param>
        /// <param name="columnName">Name of the column.</param>
        /// <param name="columnType">Type of the column.</param>
        /// <param name="isRequired">if set to <c>true</c> [is required].</param>
        private void CreateSharePointColumn(string listName, string columnName, string columnType, bool isRequired)
        {
            FieldElements fields = new FieldElements
            {
                DisplayName = columnName,
                Type = columnType,
                Required = isRequired ? "TRUE" : "FALSE"
            };

            var output = sharePointCloud.GetColumnInList(listName, columnName);
            // An existing column is kept only when its type name matches case-insensitively; e.g.
            // an existing Integer column for an int property is kept, while an existing Text
            // column leads to CreateColumnInList being called.
            if (output != null && output.FieldTypeKind.ToString().Equals(columnType, StringComparison.OrdinalIgnoreCase))
            {
                Log.Info($"{columnName} column already found on {listName}, Type:{columnType}");
            }
            else
                sharePointCloud.CreateColumnInList(listName, fields);
        }
    }
    /// <summary>
    /// Denotes the id or unique columns of the entity
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class RequiredPropertiesAttribute : Attribute
    {
        /// <summary>
        /// Names of the entity's identity or unique columns; here they mark required columns, and
        /// SharePointListDataManager uses them as the match criteria for update and delete.
        /// </summary>
        public string[] PropertyNames { get; }

        public RequiredPropertiesAttribute(params string[] propertyNames)
        {
            PropertyNames = propertyNames;
        }
    }

    /// <summary>
    /// Marks a property that gets no list column and is skipped when items are read or written.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class IgnoreColumnAttribute : Attribute
    {
    }
}
