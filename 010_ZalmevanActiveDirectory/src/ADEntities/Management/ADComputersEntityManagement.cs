/*
 * Queues management actions for ADComputersEntity records through the monitoring management base
 * class: adding computers, switching automatic pre-configuration, and running audit-policy or
 * object-level audit configuration. Each action pairs a name with a MethodInfo found by reflection
 * and an argument array, and is handed to AddAction. AddComputers instead places its action in
 * actionsToBePerformedAfterTracking. The entity acted on is objectToUpdate, set by the
 * four-argument constructor or by ConstructorCallBack.
 */
using Zalmevan.ActiveDirectory.ADEntities;
using NHibernate.Criterion;
using System;
using System.Reflection;
using System.Linq;
using System.Linq.Expressions;
using Zalmevan.ProductCore.Entity.Monitoring;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;
using NHibernate;
using Zalmevan.ProductCore.Entity.Tracking;
using Zalmevan.ProductCore.Essentials;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.JsonCustomNhibernateType;
using Zalmevan.ActiveDirectory.Operations.Activity;
using Zalmevan.ProductCore.Essentials.PeriodicTaskManagement;
using Zalmevan.ActiveDirectory.Operations.Activity.Configurations;
using Zalmevan.ActiveDirectory.AD;

namespace Zalmevan.ActiveDirectory.ADEntities.Management
{
    public class ADComputersEntityManagement : MonitoringEntityManagement<ADComputersEntity>
    {
        /// <summary>
        /// GetMethod looks up public methods by name and returns null if none matches, so a renamed
        /// target shows up only when the action is invoked.
        /// </summary>
        private static readonly MethodInfo AuditPreConfigMethodInfo = typeof(ADAuditPreConfiguration).GetMethod("ConfigureAdvAuditPolicies1");
        private static readonly MethodInfo ObjectLevelAuditConfigMethodInfo = typeof(ADAuditPreConfiguration).GetMethod("ConfigureObjectLevelAudit1");
        private readonly MethodInfo CanConfigureMethodInfo = typeof(ADComputersEntityManagement).GetMethod("UpdateAutomaticPreConfiguration");

        public ADComputersEntityManagement() { }
        public ADComputersEntityManagement(int scopeType, int scopeId)
        {
            this.ScopeType = scopeType;
            this.ScopeId = scopeId;
        }
        public ADComputersEntityManagement(int scopeType, int scopeId, int machineId, int tenantId)
        {
            CanConfigureMethodInfo = typeof(ADComputersEntityManagement).GetMethod("UpdateAutomaticPreConfiguration");

            // The record matching scope type, scope id, machine and tenant becomes both
            // targetObject and objectToUpdate.
            targetObject = objectToUpdate = DBService.FetchDatabaseFirstItem<ADComputersEntity>(Restrictions.Where<ADComputersEntity>(adce => adce.ScopeType == scopeType && adce.ScopeId == scopeId && adce.MachineId == machineId && adce.TenantId == tenantId));
        }

        protected override void ConstructorCallBack(ADComputersEntity adComputersEntity) => targetObject = objectToUpdate = adComputersEntity;

        public void AddComputers(string computersToBeAdded, bool canConfigure)
        {
            PrepareDataForAddEntitiesAndAddAction(nameof(AddComputers), computersToBeAdded);

            // Only true queues the follow-up, so adding with false leaves IsAutomaticConfigEnabled
            // unchanged.
            if (canConfigure)
            {
                actionsToBePerformedAfterTracking.Add(("CanConfigure", CanConfigureMethodInfo, new object[] { canConfigure }));
            }
        }

        /// <summary>
        /// objectToUpdate must already be set, otherwise the first line throws
        /// NullReferenceException. The flag is saved with DBService.Update, and the returned
        /// message reflects whether the save succeeded.
        /// </summary>
        public (bool, string) UpdateAutomaticPreConfiguration(bool canConfigure)
        {
            objectToUpdate.IsAutomaticConfigEnabled = canConfigure;
            bool result = DBService.Update(objectToUpdate, true);
            var message = result ? "Automatic Pre-Configuration Updated Successfully." : "Automatic Pre-Configuration Updation Failed.";
            return (result, message);
        }

        public void CanConfigure(bool canConfigure)
        {
            AddAction("CanConfigure", CanConfigureMethodInfo, new object[] { canConfigure });
        }
        public void PreConfigure()
        {
            AddAction("PreConfigure", AuditPreConfigMethodInfo, new object[] { objectToUpdate.ScopeId, objectToUpdate });
        }
        /// <summary>
        /// This targets the same method as PreConfigure but passes a domain id and a null entity
        /// instead of a scope id and one computer.
        /// </summary>
        public void PreConfigureAll(int domainId)
        {
            AddAction("PreConfigureAll", AuditPreConfigMethodInfo, new object[] { domainId, null });
        }
        public void ConfigureObjectLevelAuditing(int domainId)
        {
            AddAction("ConfigureObjectLevelAuditing", ObjectLevelAuditConfigMethodInfo, new object[] { domainId });
        }
    }
}
