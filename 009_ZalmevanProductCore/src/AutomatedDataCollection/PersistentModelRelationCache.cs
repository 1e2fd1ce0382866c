/*
 * Keeps process-wide static lookups of persistent-model relations: each model's ordered parent
 * names, a map from merged-view input-info hash to model, and per-model source-separation flags.
 * Intialize fills the parent lists from stored PersistentModelRelation rows sorted by model and
 * then parentOrder, and then fills the input-info map, so lookups reflect stored data only after
 * it has run. InsertAll and Put add relations in memory and, by default, persist them; Remove
 * drops entries from memory and deletes their rows. GetParentPersistentModelsFullExpandedForUI
 * walks the parent lists recursively to build a whole ancestry for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Common;

namespace Zalmevan.ProductCore.AutomatedDataCollection{
    public class PersistentModelRelationCache{
        /// <summary>
        /// Parent lists keep insertion order, which after Intialize is ascending parentOrder;
        /// GetPrimaryParent relies on the first entry.
        /// </summary>
        public static Dictionary<string, List<string>> persistentModelToParentPersistentModels = new Dictionary<string, List<string>>();

        public static Dictionary<int,string> inputInfoHash_to_persistentModel = new Dictionary<int, string>(); 

        public static Dictionary<string, bool> showSourceSeparationForPersistentModels = new Dictionary<string, bool>();

        /// <summary>
        /// Indexes directly, so an unknown name raises KeyNotFoundException;
        /// IsDynamicallyCreatedPersistentModel can check first.
        /// </summary>
        public static List<string> GetParentPersistentModels(string persistentModelName){
           return persistentModelToParentPersistentModels[persistentModelName]; 
        }

        public static Dictionary<string, List<string>> GetParentPersistentModelsFullExpandedForUI(string persitentModel){
            // Returns an empty map for a model with no parent list. It also returns an empty map
            // when source separation is off for the model and its DynamicTableMetaDataInfo
            // category is not ExcelBasedView. The category query runs only when the flag is false.
            if(!IsDynamicallyCreatedPersistentModel(persitentModel) || (!GetShowSourceSeparationForPersistentModel(persitentModel) && DBService.FetchDatabaseFirstItem<DynamicTableMetaDataInfo>(Restrictions.Eq("persistentModel", persitentModel)).dynamicPersistentModelCategory != DynamicPersistentModelCategory.ExcelBasedView)){
                return new Dictionary<string, List<string>>();
            }

            var persitentModelToParentPersistentModels = new Dictionary<string, List<string>>();
            var allParents = new List<string>();

            foreach (var parent in GetParentPersistentModels(persitentModel)){
                var updatedParent = parent;
                if(IntermediateViewTrackerCache.IsIntermediatePersistentModel(parent)){
                    updatedParent = IntermediateViewTrackerCache.GetIntermediatePersistentModelInfo(parent).parentPersistentModel;
                }

                allParents.Add(updatedParent);
                persitentModelToParentPersistentModels = persitentModelToParentPersistentModels.AddRange(GetParentPersistentModelsFullExpandedForUI(updatedParent)); 
            }

            persitentModelToParentPersistentModels[persitentModel] = allParents;

            return persitentModelToParentPersistentModels;
        }

        public static bool IsDynamicallyCreatedPersistentModel(string persistentModelName){
            try{
                // Null or empty names count as not dynamically created; only models that have a
                // parent list count.
                if(persistentModelName == null || persistentModelName == "") return false;
                return persistentModelToParentPersistentModels.ContainsKey(persistentModelName);
            }catch(Exception){
                return false;
            }
        }

        public static List<string> GetAllPersistentModelsContainingParent(string parentPersistentModel){
            var criterion = Restrictions.Eq("parentPersistentModel", parentPersistentModel);
            var existingPersistentModelRefs = DBService.FetchDatabaseItems<PersistentModelRelation>(criterion);
            return existingPersistentModelRefs.Select(x => x.persistentModel).ToList();
        }

        /// <summary>
        /// parentOrder starts at 1 and follows list position, so ["X", "Y"] stores X with order 1
        /// and Y with order 2.
        /// </summary>
        public static void InsertAll(string persistentModel, List<string> parentPersistentModels, bool persist = true){
            int order = 1;
            foreach (var item in parentPersistentModels){
                Put(new PersistentModelRelation(){
                    persistentModel = persistentModel,
                    parentPersistentModel = item,
                    parentOrder = order
                }, persist);

                order++;
            }
        }

        public static void Intialize(){
            try{

                if(persistentModelToParentPersistentModels == null)
                    persistentModelToParentPersistentModels = new Dictionary<string,List<string>>();

                var order = new List<Order>();
                order.Add(Order.Asc("persistentModel"));
                order.Add(Order.Asc("parentOrder"));

                // Sorting by model and then parentOrder makes Put append each model's parents in
                // their stored order.
                var allData = DBService.FetchDatabaseItems<PersistentModelRelation>(sortOption: order);
                foreach (var item in allData){
                    // persist is false because these rows come from the database already.
                    Put(item, false);
                }

                IntializeInputInfoHash();
            }catch(Exception e){
                Log.Exception(e, "Initializing PersistentModelRelationCache exception occurred");
            }
        }

        /// <summary>
        /// Appends without checking for an existing pair, so the same relation put twice appears
        /// twice in memory. In the database the row is keyed by the model and parent names.
        /// </summary>
        public static void Put(PersistentModelRelation persistentModelRelation, bool persist = true){
            if(!persistentModelToParentPersistentModels.ContainsKey(persistentModelRelation.persistentModel))
                persistentModelToParentPersistentModels[persistentModelRelation.persistentModel] = new List<string>();
                
            persistentModelToParentPersistentModels[persistentModelRelation.persistentModel].Add(persistentModelRelation.parentPersistentModel);

            if(persist)
                DBService.TryInsertOrUpdate(persistentModelRelation);
        }

        public static void IntializeInputInfoHash(){
            var allData = DBService.FetchDatabaseItems<DynamicTableMetaDataInfo>(Restrictions.Eq("dynamicPersistentModelCategory",DynamicPersistentModelCategory.MergedView));
            foreach (var item in allData){
                // Only MergedView metadata is indexed, keyed by GetInputInfoHashByOrder; a later
                // item with the same hash replaces an earlier one.
                inputInfoHash_to_persistentModel[item.inputInfo.GetInputInfoHashByOrder()] = item.inputInfo.persistentModel;
            }
        }

        public static void UpdateInputInfoHash(DynamicTableInputInfo inputInfo){
            // The first model registered for a hash keeps it; a second one is only logged.
            if(inputInfoHash_to_persistentModel.NotContainsKey(inputInfo.GetInputInfoHash())){
                inputInfoHash_to_persistentModel.Add(inputInfo.GetInputInfoHash(), inputInfo.persistentModel);
            }else{
                Log.Error("A DPM with the same inputinfo is already present. Please check Current DPM : {0} ".FormatWith(inputInfo.persistentModel));
            }
        }

        public static string GetPersistentModelIfExists(DynamicTableInputInfo inputInfo){
            if(inputInfoHash_to_persistentModel.ContainsKey(inputInfo.GetInputInfoHash()))
                return inputInfoHash_to_persistentModel[inputInfo.GetInputInfoHash()];

            return null; 
        }

        /// <summary>
        /// Keys are model names and values are their input-info hashes; a value of -1 skips the
        /// hash removal. Rows for all given models are deleted in one query after the in-memory
        /// removal. Any exception is logged and swallowed.
        /// </summary>
        public static void Remove(Dictionary<string,int> persistentModelToInputInfoHash){
            try{                
                var persistentModels = new List<string>();
                foreach (var persistentModelToInputInfo in persistentModelToInputInfoHash){
                    if(persistentModelToInputInfo.Value != -1)
                        inputInfoHash_to_persistentModel.Remove(persistentModelToInputInfo.Value);
                    persistentModelToParentPersistentModels.Remove(persistentModelToInputInfo.Key);
                    persistentModels.Add(persistentModelToInputInfo.Key);
                }

                var criterion = Restrictions.In("persistentModel", persistentModels);
                DBService.DeleteDatabaseItems<PersistentModelRelation>(criterion);
            }catch(Exception e){
                Log.Exception(e);
            }
        }

        public static string GetPrimaryParent(string persistentModelName){
            if(persistentModelToParentPersistentModels.ContainsKey(persistentModelName))
                return persistentModelToParentPersistentModels[persistentModelName].First();

            return null;
        }

        public static void AddShowSourceSeparationForPersistentModel(string persistentModelName, bool showSourceSeparation){
            if(showSourceSeparationForPersistentModels.ContainsKey(persistentModelName))
                showSourceSeparationForPersistentModels[persistentModelName] = showSourceSeparation;
            else
                showSourceSeparationForPersistentModels.Add(persistentModelName, showSourceSeparation);
        }

        /// <summary>
        /// Defaults to true for models never set, so separation shows unless it is turned off.
        /// </summary>
        public static bool GetShowSourceSeparationForPersistentModel(string persistentModelName){
            if(showSourceSeparationForPersistentModels.ContainsKey(persistentModelName))
                return showSourceSeparationForPersistentModels[persistentModelName];
            else
                return true;
        }
    }
}
