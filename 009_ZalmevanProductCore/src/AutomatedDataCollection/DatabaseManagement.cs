/*
 * Stages one add, delete or update against a row of a dynamic persistent model and applies it in
 * Execute. A caller builds the object for a batch (plus an id for an existing row), calls
 * AddRecord, UpdateRecord or DeleteRecord to set Action and register its sequence IDs, then calls
 * Execute. Action is a single field, so only the last of those calls is run. Execute writes
 * through DBService, reports success or a failure message to the current ManagementTaskContext,
 * and refreshes the batch's table statistics.
 */
using Zalmevan.ProductCore.AutomatedDataCollection.DataCollection;
using Zalmevan.ProductCore.Essentials.Mgmt.Execution;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Mgmt.Utils;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    public class DatabaseManagement : IManagementFunction<DatabaseRecord>
    {
        // ID to identify the action 

        /* variables for edit/add/delete to form a ID to identify the attribute */
        private Dictionary<string, List<string>> actionSequenceIdLink;
        /// <summary>
        /// Holds "Add", "Delete" or "Update"; Execute switches on it, and any other value sends the
        /// switch to its default branch, which gives false.
        /// </summary>
        private string Action;
        public bool isObjectToBeAdded { get; set; }

        public Dictionary<string, object> propertiesToBeUpdated { get; set; }

        public DatabaseRecord targetObject { get; set; }

        public DatabaseRecord objectToUpdate { get; set; }

        /// <summary>
        /// The instance of the model's persisted type that AddRecord creates or UpdateRecord
        /// obtains; Execute saves it for Add and Update, while Delete uses only objectToUpdate's
        /// id.
        /// </summary>
        public object finalDBObject = null;

        public DatabaseManagement(long batchId)
        {
            // The model name comes from the current task context, so a context must be active
            // here; id stays 0 until AddRecord fills it.
            this.objectToUpdate = new DatabaseRecord(batchId, ManagementTaskContext.GetCurrentContext().persistentModel);
            this.actionSequenceIdLink = new Dictionary<string, List<string>>();
        }

        public DatabaseManagement(long batchId, int id)
        {
            this.objectToUpdate = new DatabaseRecord(batchId, ManagementTaskContext.GetCurrentContext().persistentModel, id);
            this.actionSequenceIdLink = new Dictionary<string, List<string>>();
        }

        public DatabaseRecord Get()
        {
            return this.objectToUpdate;
        }

        public bool Execute()
        {
            bool result;
            switch (this.Action)
            {
                case "Add":
                    // The row was already inserted by AddRecord; save its current state.
                    result = DBService.Update(this.finalDBObject, true);
                    break;

                case "Delete":
                    // Deletes through a filter string such as "id=42" on the model's resolved
                    // type; 0 affected rows counts as failure, so deleting an absent row reports
                    // an error.
                    result = DBService.DeleteTableData(ReportConfigCache.GetPersistentModelType(this.objectToUpdate.persistentModelName, true), $"id={this.objectToUpdate.id}") > 0;
                    break;

                case "Update":
                    result = DBService.Update(this.finalDBObject, true);
                    break;

                default:
                    result = false;
                    break;
            }
            // The sequence ID list must already be stored under the current action name, or this
            // lookup throws. AddRecord, UpdateRecord and DeleteRecord store it.
            if (result)
                ManagementTaskContext.GetCurrentContext().UpdateSuccess(this.actionSequenceIdLink[Action], null);
            else
                ManagementTaskContext.GetCurrentContext().UpdateErrorMessage(this.actionSequenceIdLink[Action], $"{this.Action} action Failed");
            // Runs whether the action succeeded or failed.
            EtlTableMetaDataInfo.UpdateStats(this.objectToUpdate.batchId);
            return result;
        }

        /// <summary>
        /// The row is inserted straight away, so the new id is known before Execute; Execute's
        /// "Add" branch then saves the same object again.
        /// </summary>
        public void AddRecord(long batchId, Dictionary<string, object>? otherProperties  = null)
        {
            this.Action = "Add";
            GeneralHelpers.FormActionSequenceIdLink(this.Action, this.actionSequenceIdLink);
            Type databaseModelType = ReportConfigCache.GetPersistentModelType(this.objectToUpdate.persistentModelName, true);
            // Activator.CreateInstance needs a public parameterless constructor, and the
            // reflection calls below need properties named exactly batchId,
            // errorInfoOfCurrentRecord and id on the model type.
            this.finalDBObject = Activator.CreateInstance(databaseModelType);
            databaseModelType.GetProperty("batchId").SetValue(this.finalDBObject, this.objectToUpdate.batchId);
            databaseModelType.GetProperty("errorInfoOfCurrentRecord").SetValue(this.finalDBObject, new SyncResult().errors);
            DBService.Insert(this.finalDBObject, false); // This is to get id of new record
            // A null id falls back to 0.
            this.objectToUpdate.id = (int) (databaseModelType.GetProperty("id").GetValue(this.finalDBObject) ?? 0);
        }

        public void DeleteRecord()
        {
            this.Action = "Delete";
            GeneralHelpers.FormActionSequenceIdLink(this.Action, this.actionSequenceIdLink);
        }

        public void UpdateRecord(Dictionary<string, object> toUpdate) 
        {
            this.Action = "Update";
            GeneralHelpers.FormActionSequenceIdLink(this.Action, this.actionSequenceIdLink);
            Dictionary<string, int> attributes = GlobalAttributeReference.GetAll(this.objectToUpdate.persistentModelName);
            Dictionary<string, object> updatePropertiesWithDBName = new Dictionary<string, object>();
            // Each caller key goes through two lookups: first to an attribute reference number,
            // then to that attribute's column name. A key absent from the model's attributes
            // throws KeyNotFoundException. For example, a key mapping to reference 12, whose
            // attribute name is price, turns {key: 5} into {price: 5}.
            foreach (string attributeId in toUpdate.Keys)
            {
                int attibuteReference = attributes[attributeId];
                string attributeName = AttributesCache.GetAttributeInfo(this.objectToUpdate.persistentModelName, attibuteReference).attributeName;
                updatePropertiesWithDBName[attributeName] = toUpdate[attributeId];
            }
            // Passes an id filter and the renamed values to DataCollectionManager. Whatever it
            // returns becomes the object that Execute saves.
            this.finalDBObject = DataCollectionManager.GetToBeUpdatedRecords(this.objectToUpdate.persistentModelName, new Dictionary<string, string> {{ "id", this.objectToUpdate.id.ToString()} }, updatePropertiesWithDBName!, false);

        } 
    }
}
