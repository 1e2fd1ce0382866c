/*
 * Defines the management object template as a configuration profile and its NHibernate mapping.
 * Inserts and updates are passed on to ManagementObjectTemplateManager. Deleting a template also
 * deletes the report board whose id is held in detailsId, for the product of the current call
 * context. The other profile hooks do nothing: the source object is returned unchanged, property
 * updates report false, and low-level access is granted. Only scalar columns are mapped; the
 * tenant and object-type sets are persisted through their JSON string counterparts.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using Zalmevan.ProductCore.Essentials.ReportBoard;
using System.Collections.Generic;
namespace Zalmevan.ProductCore.Essentials.Mgmt.Template
{
    public class ManagementObjectTemplate : ConfigurationProfileInfo
    {
        /// <summary>
        /// Id of the report board holding the template's details; DeleteDependencies deletes this
        /// board and the controller's expand endpoint loads it.
        /// </summary>
        public virtual int detailsId { get; set; }

        public virtual int templateCategory { get; set; }

        public virtual int numberOfPros { get; set; }

        public virtual int numberOfObjectsTemplated { get; set; }

        /// <summary>
        /// Not mapped in ManagementObjectTemplateMap, so it is not stored directly;
        /// applyForTenants_json is the persisted column.
        /// </summary>
        public virtual HashSet<int> applyForTenants { get; set; }

        public virtual HashSet<string> managementObjectTypes { get; set; }

        /// <summary>
        /// Persisted string form of applyForTenants, mapped with length 4001 like the other JSON
        /// column and description.
        /// </summary>
        public virtual string applyForTenants_json { get; set; }

        public virtual string managementObjectTypes_json { get; set; }

        public virtual int actionId { get; set; }
        public virtual int sourceId { get; set; }

        public override object Update(object obj)
        {
            return ManagementObjectTemplateManager.UpdateManagementObjectTemplate(obj);
        }

        public override object Insert(object obj)
        {
            return ManagementObjectTemplateManager.AddManagementObjectTemplate(obj);
        }

        public override bool DeleteDependencies(object deletedObjects)
        {
            // The hook receives an untyped object; anything other than a ManagementObjectTemplate
            // throws InvalidCastException here.
            var managementTemplateInfo = (ManagementObjectTemplate)deletedObjects;
            var productId = Essentials.CallContext.MicroserviceContext.GetCurrentContext().GetCurrentProductId();
            Log.Info($"Deleting Reportboard : Deleting dependencies of management template , detailsId : {managementTemplateInfo.detailsId}");
            // The board is deleted for the product id from the current microservice context, so
            // this must run where that context is set.
            ReportBoard.ReportBoard.Delete(managementTemplateInfo.detailsId, productId);
            return true;
        }

        public override object UpdateSourceDependency(object obj)
        {
            return obj;
        }

        public override bool UpdatePropertyValue(object obj, string propertyName, object propertyValue)
        {
            return false;
        }

        public override bool VerifyLowLevelAccess(object sourceObject, long userId)
        {
            return true;
        }
       
    }

    public class ManagementObjectTemplateMap: NHibernate.Mapping.ByCode.Conformist.ClassMapping<ManagementObjectTemplate>
    {
        /// <summary>
        /// Built from the type name, so renaming ManagementObjectTemplate changes the table the map
        /// points at.
        /// </summary>
        public static string tableName = $"productcore_{StringUtil.CamelCaseToUnderscroreCase(typeof(ManagementObjectTemplate).Name)}";
        public ManagementObjectTemplateMap()
        {
            Table(tableName);

            // Rows are keyed by profile, version and draft together, so one profile can have
            // several stored rows.
            ComposedId(map =>
            {
                map.Property(x => x.profileId);
                map.Property(x => x.version);
                map.Property(x => x.draftId);
            });

            Property(x => x.profileType);
            Property(x => x.name);
            Property(x => x.description, mapping => { mapping.Length(4001); });
            Property(x => x.isDraft);
            Property(x => x.isDefault);
            Property(x => x.isInternal);
            Property(x => x.createdBy);
            Property(x => x.actionId);
            Property(x => x.sourceId);
            Property(x => x.creationTime);
            Property(x => x.updateTime);
            Property(x => x.lastUsedTime);
            Property(x => x.numberOfTimesUsed);
            Property(x => x.detailsId);
            Property(x => x.templateCategory);
            Property(x => x.numberOfPros);
            Property(x => x.numberOfObjectsTemplated);
            Property(x => x.applyForTenants_json, mapping => { mapping.Length(4001); });
            Property(x => x.managementObjectTypes_json, mapping => { mapping.Length(4001); });
            Property(x => x.isPrivate);
            Property(x => x.isLatestVersion);
        }
    }
}
