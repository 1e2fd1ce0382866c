/*
 * Serves internal API endpoints for license data: edition packs stored in the database and in a
 * spreadsheet, attributes and details of persistent models, management profiles looked up by name,
 * global model items for the current product and the recompute flag. It also edits the
 * FeatureConfig workbook. Each edit loads the whole file into memory, changes it through
 * FeatureConfig helpers and writes it back over the same path. Most endpoints catch every
 * exception, log it and return false, null or an empty collection, so callers cannot tell a
 * failure apart from an empty result.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.License;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.CallContext;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Delegation.Persistence.Persistence;
using Zalmevan.ProductCore.Filters.Encode;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;

namespace Zalmevan.WebPortal.Controllers
{
    [Route("api/internal/license")]
    [ApiController]
    [SkipResponseTransform]
    public class InternalLicenseController: ControllerBase
    {
        /// <summary>
        /// The isExistingPack query flag is passed to InsertOrUpdate. The method returns true only
        /// when that call does not throw.
        /// </summary>
        [AcceptVerbs("POST")]
        [Route("updateEditionPacksToTable")]
        public bool UpdateEditionPacksToTable(bool isExistingPack,[FromBody] EditionPacks obj)
        {
            try {
                DBService.InsertOrUpdate(obj, isExistingPack);
                return true;
            }
            catch (Exception e)
            {
                Log.Info($"Error occured while updating the{obj.editionName} {e}");
            }
           return false;
        }
        /// <summary>
        /// Returns whatever updateEditionPacksToXL reports. An exception is logged with the edition
        /// name and gives false.
        /// </summary>
        [AcceptVerbs("POST")]
        [Route("updateToCsvAndXls")]
        public bool UpdateToCsvAndXls(bool isExistingPack,[FromBody] EditionPacks obj)
        {
            try
            {
                var result = GlobalEditionPacks.updateEditionPacksToXL(obj,isExistingPack);
                return result;
            }
            catch (Exception)
            {
                Log.Info("Error occured while updating the licenseEditonsPack XLS for "+ obj.editionName);
            }
            return false;
        }

        [AcceptVerbs("GET")]
        [Route("getAllEditionPacks")]
        public object GetAllEditionPacks() {
            // Passes no restriction, so every stored EditionPacks row is returned as a list.
            var licenseEditionPacksList = DBService.FetchDatabaseItems<EditionPacks>(null).ToList();

            return licenseEditionPacksList;
        }

        [AcceptVerbs("POST")]
        [Route("getIncludedItemsForSlectedModels")]
        public object GetIncludedItemsForSlectedModels([FromBody] string[] persistentTypes) {
            // The result is keyed by model name, so repeated names are looked up once. For
            // ["A","A","B"] it has two keys. A name whose lookup throws is logged and left out
            // rather than failing the whole request.
            var persistentModelAttributes = new Dictionary<string, List<Attributes>>();
            foreach (var persistentModel in persistentTypes)
            {
                try {
                if(!persistentModelAttributes.ContainsKey(persistentModel)) {
                    persistentModelAttributes.Add(persistentModel, DBService.FetchDatabaseItems<Attributes>(Restrictions.Eq("persistentModel", persistentModel)).ToList());
                }
                } catch (Exception) {
                    Log.Info ($"The persistentModel "+persistentModel+" is not present in the table");
                }

            }
            return persistentModelAttributes;
        }

        [AcceptVerbs("POST")]
        [Route("getDetailsOfSelectedModels")]
        public object GetDetailsOfSelectedPersistentModels([FromBody] string[] persistentTypes) {
            // Works like the attribute lookup, but stores only the first PersistentModelInfo whose
            // name matches each requested model.
            var persistentModelDetails = new Dictionary<string, PersistentModelInfo>();
            foreach (var persistentModel in persistentTypes)
            {
                try{
                if(!persistentModelDetails.ContainsKey(persistentModel)) {
                    persistentModelDetails.Add(persistentModel, DBService.FetchDatabaseFirstItem<PersistentModelInfo>(Restrictions.Eq("name",persistentModel),null));
                }
                }catch (Exception) { 
                    Log.Info ($"The persistentModel "+persistentModel+" is not present in the table");
                }

        
            }
            return persistentModelDetails;
        }

        [AcceptVerbs("GET")]
        [Route("getProfileIdByRoleName")]
        public ManagementProfileInfo GetProfileIdByRoleName(string packname) 
        {
            try{
            // A null packname skips the query and returns null. Otherwise the first
            // ManagementProfileInfo whose name equals packname is returned.
            if(packname!=null){
                var condition = new Conjunction();
                        condition.Add(Restrictions.Eq("name",packname));
            var managementProfileRecord = DBService.FetchDatabaseFirstItem<ManagementProfileInfo>(condition, null);
            return managementProfileRecord;
            }
            }catch(Exception e){
                Log.Exception(e);
            }
             return null;

        }

        [AcceptVerbs("GET")]
        [Route("getAllInternalLicenseData")]
        public object GetAllInternalLicenseData(){ 
          var globalModelItemObj = new Dictionary<string, dynamic>();
           try{
            // The pack id comes from the current microservice context and selects one entry of
            // GlobalModelItemsInfo. If that lookup throws, the dictionary is returned without the
            // "globalModelItems" key.
            var packId = MicroserviceContext.GetCurrentContext().GetCurrentOrDefaultInstallationProductId();
            var globalModelItems = GlobalModelItems.Get();
            globalModelItemObj["globalModelItems"] = globalModelItems.GlobalModelItemsInfo[packId];
            }catch(Exception e) {
                Log.Info($"{e}--Unable to get the AllInternalLicenseData Items.");
            }
            return globalModelItemObj;
    
        }
         [AcceptVerbs("GET")]
        [Route("checkLicenseRecomputationNeeded")]
        public object CheckLicenseRecomputationNeeded(){ 
           try{
                // Reads the static needRecompute flag on ComputedLicenseDetails and returns it
                // unchanged.
                var isRecomputeNeeded = ComputedLicenseDetails.needRecompute;
                return isRecomputeNeeded;
            }catch(Exception e) {
                Log.Exception(e);
            }
            return false;
    
        }

        [AcceptVerbs("POST")]
        [Route("updateFeatureConfig")]
        public bool UpdateFeatureConfig(string sheetName, FeatureConfig featureConfig)
        {
            try 
            {
            // The whole workbook is read and the read stream is closed before editing. This lets
            // the later FileMode.Create stream truncate and rewrite the same file.
            String filePath = @"E:\product-one\productone\resources\config\essentials/FeatureConfig.xls";
            HSSFWorkbook hssfwb;
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                hssfwb = new HSSFWorkbook(fs);
            }
            // These column names are passed to the FeatureConfig helper with the feature being
            // updated.
            var subFeatureString = new List<String>{"subFeatures","subFeaturesByName","productSettings"};
            FeatureConfig.updateFeatureConfig(filePath, hssfwb, sheetName, featureConfig,subFeatureString);
             // Changes reach disk only here. If updateFeatureConfig throws, the file is left as it
             // was and false is returned.
             using (FileStream fw = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                hssfwb.Write(fw);
            }
        } catch (Exception e) {
            Log.Exception(e,"Error occured during the feature config update");
            return false;
        }
            return true;
        }


        [AcceptVerbs("POST")]
        [Route("deleteFeatureConfig")]
        public bool DeleteFeatureConfig(string sheetName, bool isToUpdateparentHasSubFeatureColumn, FeatureConfig featureConfig)
        {
            try 
            {
            String filePath = @"E:\product-one\productone\resources\config\essentials/FeatureConfig.xls";
            HSSFWorkbook hssfwb;

            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                hssfwb = new HSSFWorkbook(fs);
            }
            var subFeatureString = new List<String>{"subFeatures", "subFeaturesByName","productSettings"};
            ISheet sheet = null;
            // When the flag is set, the feature is updated in place through updateExistingFeature.
            // Otherwise its row is removed from the named sheet by matching featureId.
            if (isToUpdateparentHasSubFeatureColumn) {
                FeatureConfig.updateExistingFeature(filePath, sheetName, featureConfig,subFeatureString,hssfwb);
            } else {
                sheet = hssfwb.GetSheet (sheetName);
                Zalmevan.ProductCore.Essentials.PropertyUpdateRules.PuRuleApiController.DeleteRowInSheet (sheet, "featureId", featureConfig.featureId);
            }
            
            // Runs after either branch, so the feature's sub-features for its packName are removed
            // in both cases, before the workbook is written back.
            FeatureConfig.DeleteAllSubFeature(hssfwb,featureConfig.packName, featureConfig);
            
            using (FileStream fw = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                hssfwb.Write(fw);
            }
        } catch (Exception e) {
            Log.Exception(e,"Error occured during the feature config update");
            return false;
        }
            return true;
        }

    }
}
