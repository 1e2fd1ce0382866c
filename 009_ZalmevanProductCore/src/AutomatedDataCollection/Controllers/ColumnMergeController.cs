/*
 * Lists the other persistent models whose columns can be merged into a report's primary persistent
 * model, keeping only those whose main report passes ReportAccessVerifier.Verify. Each model is
 * described by its display fields and a toAvoidAttributes set. That set holds the attribute ids
 * whose global references already belong to the primary model or to a model added earlier.
 * RepeatedAttributeFinder carries this running set of claimed references between calls, so the
 * order of Add calls decides which model keeps a shared reference. Parents of a dynamically
 * created model are added first, then the configured mergeable models. The response pairs the
 * merged models' configs (GetAllConfig) with their info (MergeableDataSources).
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AutomatedDataCollection.Controllers;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection;
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection.Sources;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Mgmt.Workflow;

namespace Zalmevan.ProductCore.AutomatedDataCollection.Controllers
{
    [Route("api/ColumnMerge")]
    [ApiController]
    public class ColumnMergeController : ControllerBase
    {

        /// <summary>
        /// Stateful helper for one request: each Add both records a model and claims its new global
        /// references, so later models see earlier ones as taken.
        /// </summary>
        public class RepeatedAttributeFinder
        {

            /// <summary>
            /// Union of global attribute reference keys seen so far; only grows, never shrinks.
            /// </summary>
            private HashSet<string> mergedGlobalAttributeReferences;
            /// <summary>
            /// Keyed by persistent model name; Dictionary.Add throws on a repeated name, so callers
            /// must not add the same model twice.
            /// </summary>
            public Dictionary<string, Dictionary<string, object>> mergablePersistentModelInfos = new Dictionary<string, Dictionary<string, object>>();
            public RepeatedAttributeFinder(string primaryPersistentModel)
            {
                // Seeding with the primary model's references means any attribute the primary
                // already has is always flagged in every added model.
                mergedGlobalAttributeReferences = new HashSet<string>(GlobalAttributeReference.GetAll(primaryPersistentModel).Keys);
            }

            public void Add(string persistentModel, PersistentModelInfo persistentModelInfo)
            {
                Dictionary<string, object> info = new Dictionary<string, object>();
                info.Add("name", persistentModelInfo.name);
                info.Add("displayName", persistentModelInfo.displayName);
                info.Add("itemNameSingular", persistentModelInfo.itemNameSingular);
                info.Add("itemNamePlural", persistentModelInfo.itemNamePlural);

                info.Add("mainReport", persistentModelInfo.mainReport);
                info.Add("mainColumnForDisplay", persistentModelInfo.mainColumnForDisplay);
                info.Add("mainColumnForDisplayId", persistentModelInfo.mainColumnForDisplayId);
                info.Add("globalId", persistentModelInfo.globalId);
                // Computed at Add time, so the result depends on which models were added before.
                // Example: primary has refs {a, b}; model X maps a→7 and c→9, giving {7} and
                // claiming c; model Y then maps c→4, giving {4}.
                info.Add("toAvoidAttributes", findRepatedAttributes(persistentModel));

                mergablePersistentModelInfos.Add(persistentModel, info);
            }

            /// <summary>
            /// Walks the model's reference-key-to-attribute-id map: a key already claimed yields
            /// its id, otherwise the key is claimed for later models.
            /// </summary>
            public HashSet<int> findRepatedAttributes(string persistentModel)
            {
                HashSet<int> toAvoidAttributes = new HashSet<int>();

                foreach (KeyValuePair<string, int> globalAttributeRefernce in GlobalAttributeReference.GetAll(persistentModel))
                {
                    if (mergedGlobalAttributeReferences.Contains(globalAttributeRefernce.Key))
                        toAvoidAttributes.Add(globalAttributeRefernce.Value);
                    else
                        mergedGlobalAttributeReferences.Add(globalAttributeRefernce.Key);
                }

                return toAvoidAttributes;
            }
        }

        [HttpGet]
        [Route("GetMergableDataSources")]
        public object GetMergableDataSources(int reportId,
                                                string tempPersistentModel = null,
                                                string currentContextPersistentModel = null)
        {
            Dictionary<string, Object> returnDict = new Dictionary<string, Object>();
            ReportConfig reportConfig = ReportConfigCache.Get(reportId);
            string primaryPersistentModel = reportConfig.persistentModel;

            // With no entry for the primary model, both keys are returned as null and no merge
            // lookup is attempted.
            if (!PersistentModelInfo.Items.ContainsKey(primaryPersistentModel))
            {
                Log.Warn("no entry for " + primaryPersistentModel+ " in persistenetModelInfo.xls");
                returnDict.Add("GetAllConfig", null);
                returnDict.Add("MergeableDataSources", null);
                return returnDict;
            }

            RepeatedAttributeFinder repatedAttributeFinder = new RepeatedAttributeFinder(primaryPersistentModel);

            List<string> dynamicallyAddedPresistentModels = new List<string>();

            // Only a dynamically created temp model contributes its parent models, and these go in
            // before the configured list so they claim shared references first.
            if (!tempPersistentModel.IsNullOrEmpty() && PersistentModelRelationCache.IsDynamicallyCreatedPersistentModel(tempPersistentModel))
            {
                dynamicallyAddedPresistentModels = PersistentModelRelationCache.GetParentPersistentModels(tempPersistentModel);
                
                foreach(string persistentModel in dynamicallyAddedPresistentModels)
                {
                    // The primary model itself is skipped, as is any intermediate model whose
                    // parentPersistentModel is the primary.
                    if (persistentModel.Equals(primaryPersistentModel) || (IntermediateViewTrackerCache.IsIntermediatePersistentModel(persistentModel) && IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(persistentModel).parentPersistentModel.Equals(primaryPersistentModel)))
                    {
                        continue;
                    }
                    if(ReportAccessVerifier.Verify(PersistentModelInfo.Items[persistentModel].mainReport))
                    {
                        repatedAttributeFinder.Add(persistentModel, PersistentModelInfo.Items[persistentModel]);
                    }
                    
                }
            }

            foreach (string presistentModelName in PersistentModelInfo.Items[primaryPersistentModel].GetMergablePersistentModels(reportId, currentContextPersistentModel))
            {
                // Parents already handled above are skipped here; besides avoiding reprocessing, a
                // second Add of the same name would throw.
                if (dynamicallyAddedPresistentModels.Contains(presistentModelName))
                    continue;

                // Models with mainReport 0 are dropped before the access check.
                if(PersistentModelInfo.Items[presistentModelName].mainReport == 0)
                {
                    continue;
                }
                if(ReportAccessVerifier.Verify(PersistentModelInfo.Items[presistentModelName].mainReport))
                {
                    repatedAttributeFinder.Add(presistentModelName, PersistentModelInfo.Items[presistentModelName]);
                   
                }

            }
           
            
            // Only the names of the models that were accepted are passed to GetAllConfigs, as a
            // JArray under "persistentModels".
            returnDict.Add("GetAllConfig", ReportConfigLoader.GetAllConfigs(new Dictionary<string, Object>
                                                                            {
                                                                                {"persistentModels", new JArray(repatedAttributeFinder.mergablePersistentModelInfos.Keys)}
                                                                            }));
            returnDict.Add("MergeableDataSources", repatedAttributeFinder.mergablePersistentModelInfos);
            return returnDict;
        }

    }
}
