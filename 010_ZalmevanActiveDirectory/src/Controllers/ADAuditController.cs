/*
 * HTTP endpoints under activedirectory/audit manage AD audit collection. They reset a machine's
 * per-task bookmark and wipe its stored audit records, list workloads, record types and machines,
 * and create, print or clear background syncs. Most endpoints pass straight through to
 * ADAuditBackgroundSyncInfo or ActiveDirectoryAuditCollectionProgress. The bookmark and machine
 * endpoints query ADComputersEntity rows through DBService sessions with NHibernate criteria. The
 * string "All Workloads" links the endpoints: the workload list appends it, and the record-type
 * and sync-creation endpoints branch on it.
 */
using Zalmevan.ActiveDirectory.Operations.Activity.Configurations;
using Zalmevan.ActiveDirectory.Operations.Activity.Schema;
using Zalmevan.ActiveDirectory.Operations.Activity.Statistics;
using Zalmevan.Configurations.Entities;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NHibernate.Linq;
using Zalmevan.Common;
using Zalmevan.Common.Utils;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using Zalmevan.ActiveDirectory.ADEntities;

using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Entity.Tracking.BuiltInTemplateClasses;

namespace Zalmevan.ActiveDirectory.Controllers
{
 
    [Route("activedirectory/audit")]
    [ApiController]

    public class ADAuditController : ControllerBase
    {
        /// <summary>
        /// Sets BookMark[WorkloadType][TaskId] to RecordId for one machine and deletes every stored
        /// audit record with that MachineId and Task. Only an existing workload key and task key
        /// are changed. A missing key returns the generic error and adds no entry. Every failure
        /// path returns the same message, so callers cannot tell the causes apart.
        /// </summary>
        [AcceptVerbs("GET", "POST")]
        [Route("changeAuditBookmark")]
        public ApiResponse ChangeAuditBookmark(string WorkloadType, string TaskId, long RecordId, int MachineId)
        {
            try
            {
                // The list is indexed at [0] without a length check. An unknown MachineId
                // therefore throws ArgumentOutOfRangeException, which the catch below turns into
                // the generic error response.
                var ADComputersEntityList = DBService.GetSession().CreateCriteria<ADComputersEntity>()
                .Add(Restrictions.Eq("MachineId", MachineId)).List<ADComputersEntity>(); ;
                ADComputersEntity malObj;
                malObj = ADComputersEntityList[0];

                if (malObj != null)
                {
                    if (malObj.BookMark.ContainsKey(WorkloadType))
                    {
                        if (malObj.BookMark[WorkloadType].ContainsKey(TaskId))
                        {
                            // The new bookmark is only set in memory here. It is persisted by the
                            // Update call further down, and only if the delete succeeded.
                            malObj.BookMark[WorkloadType][TaskId] = RecordId;
                            var AuditRecords = DBService.GetSession().CreateCriteria<ActiveDirectoryAuditRecord>().
                                Add(Restrictions.Eq("MachineId", MachineId)).Add(Restrictions.Eq("Task", TaskId))
                                .List<ActiveDirectoryAuditRecord>();
                            // The delete runs before the update. The collected-events counter
                            // drops by the number of rows fetched: with 1200 collected and 300
                            // matching rows, it becomes 900. If BulkDelete reports failure, the &&
                            // short-circuits, Update is never called, and the changed bookmark and
                            // counter are not saved.
                            bool status = DBService.BulkDelete(AuditRecords.ToList());
                            malObj.TotalEventsCollected -= AuditRecords.Count;
                            status = status && DBService.Update(malObj);
                            if (status)
                            {
                                return ApiResponse.Success("Modified bookmark for machine " + MachineId + " and deleted audit data of record type " + TaskId + ".");
                            }
                            else
                            {
                                return ApiResponse.Error("Error while modifying bookmark.");
                            }
                        }
                        else
                        {
                            return ApiResponse.Error("Error while modifying bookmark.");
                        }
                    }
                    else
                    {
                        return ApiResponse.Error("Error while modifying bookmark.");
                    }

                }
                else
                {
                    return ApiResponse.Error("Error while modifying bookmark.");
                }

            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return ApiResponse.Error("Error while modifying bookmark.");
            }
        }

        [AcceptVerbs("GET")]
        [Route("getAuditCollectionDates")]
        public object GetAuditCollectionDates(int tenantId)
        {
            return ADAuditBackgroundSyncInfo.GetAuditCollectionDates(tenantId);
        }

        [AcceptVerbs("GET")]
        [Route("getAuditLogsWorkloads")]
        public object GetAuditLogsWorkloads()
        {
            // The workload list is fetched with 0 as the argument. The "All Workloads"
            // pseudo-entry is then appended, and GetAuditLogsRecordTypes and
            // CreateAuditBackgroundSync test for that exact string.
            var WorkLoads = ActiveDirectoryAuditCollectionProgress.GetAuditWorkLoads(0);
            WorkLoads.Add("All Workloads");
            return WorkLoads;
        }

        [AcceptVerbs("GET")]
        [Route("getAuditLogsRecordTypes")]
        public object GetAuditLogsRecordTypes(string workloadName = null)
        {
            // For the "All Workloads" entry, a single "AllRecordTypes" value is returned without
            // any lookup. Any other name, including the default null, goes to the lookup, and the
            // results are mapped to their RecordTypeName values.
            if (workloadName == "All Workloads")
                return ((new List<string>() { "AllRecordTypes" }).Select(e => e.ToString()));
            else
                return ActiveDirectoryAuditCollectionProgress.GetAuditLogRecordTypesListByWorkLoad(0, workloadName).Select(e => e.RecordTypeName).ToList();
        }

        [AcceptVerbs("POST")]
        [Route("createInitialAuditBackgroundSyncs")]
        public string CreateInitialAuditBackgroundSyncs(int machineId, DateTime startDate, List<string> auditModules)
        {
            // Creates Initial-type syncs for each module in auditModules, starting at startDate.
            // The end date is passed as default(DateTime).
            return ADAuditBackgroundSyncInfo.CreateMultipleAuditBackgroundSyncs(ADAuditBackgroundSyncInfo.ADAuditBackgroundSyncType.Initial, machineId, startDate, default(DateTime), auditModules);
        }

        [AcceptVerbs("POST")]
        [Route("createAuditBackgroundSync")]
        public string CreateAuditBackgroundSync(ADAuditBackgroundSyncInfo auditBackgroundSyncInfo)
        {
            // For "All Workloads", CPanel-type syncs are created over the request's machine, start
            // date and end date, and no module list is passed. Otherwise a single sync is created,
            // and a returned id of 0 is reported as an error.
            if (auditBackgroundSyncInfo.WorkloadType == "All Workloads")
                return ADAuditBackgroundSyncInfo.CreateMultipleAuditBackgroundSyncs(ADAuditBackgroundSyncInfo.ADAuditBackgroundSyncType.CPanel, auditBackgroundSyncInfo.MachineId, auditBackgroundSyncInfo.StartDate, auditBackgroundSyncInfo.EndDate);
            else
            {
                var syncId = ADAuditBackgroundSyncInfo.CreateAuditBackgroundSync(auditBackgroundSyncInfo);
                return syncId != 0 ? $"AD Audit background sync created successfully. SyncId:{syncId}" : "Unexpected error occur.";
            }
        }

        [AcceptVerbs("POST")]
        [Route("printAuditBackgroundSyncInfo")]
        public string PrintSyncInfoInLog()
        {
            return ADAuditBackgroundSyncInfo.PrintAuditBackgroundSyncInfoDetails();
        }

        [AcceptVerbs("POST")]
        [Route("clearAuditBackgroundSyncInfo")]
        public string ClearAllBackgroundSyncs(int machineId)
        {
            return ADAuditBackgroundSyncInfo.ClearAllAuditBackgroundSync(machineId);
        }

        [AcceptVerbs("GET")]
        [Route("getMachineDetails")]

        public object GetMachineDetails(int machineId)
        {
            // A machineId of 0 returns every computer; any other value returns just that one.
            // Machine names are dictionary keys, so two computers with the same MachineName make
            // Add throw. A nonzero id with no matching row throws from [0], and nothing here
            // catches either exception.
            Dictionary<string, int> auditingMachines = new Dictionary<string, int>();

            if (machineId == 0)
            {

                var AdComputersObj = DBService.GetSession(false).CreateCriteria<ADComputersEntity>().List<ADComputersEntity>().ToList();
                foreach (ADComputersEntity computer in AdComputersObj)
                {
                    auditingMachines.Add(computer.MachineName, computer.MachineId);
                }
            }
            else
            {
                var ADComputerObj = DBService.GetSession().CreateCriteria<ADComputersEntity>().Add(Restrictions.Eq("MachineId", machineId)).List<ADComputersEntity>()[0];

                auditingMachines.Add(ADComputerObj.MachineName, ADComputerObj.MachineId);
            }
            return auditingMachines;
        }

        [AcceptVerbs("GET", "POST")]
        [Route("adAuditMachines")]

        public object GetAuditingMachines(string domainId)
        {
            // Returns computers whose ScopeId equals domainId, keyed by Name rather than
            // MachineName. Convert.ToInt32 turns a null domainId into 0 and throws FormatException
            // for non-numeric text. A duplicate Name makes Add throw.
            Dictionary<string, int> auditingMachines = new Dictionary<string, int>();
            var AdComputerObj = DBService.GetSession(false).CreateCriteria<ADComputersEntity>();

            AdComputerObj = AdComputerObj.Add(Restrictions.Eq("ScopeId", Convert.ToInt32(domainId)));

            var AuditableComputerlist = AdComputerObj.List<ADComputersEntity>();

            foreach (ADComputersEntity computer in AuditableComputerlist)
            {
                auditingMachines.Add(computer.Name, computer.MachineId);
            }
            return auditingMachines;
        }
    }
}
