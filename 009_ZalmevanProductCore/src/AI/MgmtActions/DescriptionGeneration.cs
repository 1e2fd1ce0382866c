/*
 * Runs the AI description steps for one table configuration, identified by id, and pushes its
 * verified property descriptions to the XLS workbooks. CombinedAction chains config preparation,
 * the table description and the property descriptions, and the Prepare methods run those steps one
 * at a time. UpdatePropDescInXls marks the model's pending properties and the table as verified,
 * then hands off to AttributeManagement.PrepareList for the export. Get returns null and Execute
 * returns true with no other work.
 */
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Mgmt.Function;
using Zalmevan.ProductCore.Persistence;
using NHibernate;
using NHibernate.Criterion;
using System.Linq.Expressions;

namespace Zalmevan.ProductCore.AI.MgmtActions;
public class DescriptionGeneration : IManagementFunction<TableConfiguration>
{
    /// <summary>
    /// The table configuration id, which is also the modelId of the PropertyConfiguration rows
    /// handled here.
    /// </summary>
    public int id;

    public TableConfiguration objectToUpdate { get; set; }
    public TableConfiguration targetObject { get; set; }
    public bool isObjectToBeAdded { get; set; }
    public Dictionary<string, object> propertiesToBeUpdated { get; set; }

    public TableConfiguration Get()
    {
        return null;
    }

    public bool Execute()
    {
        bool success = true;
        return success;
    }

    public DescriptionGeneration(int id)
    {
        this.id = id;
    }

    public DescriptionGeneration() { }


    public void CombinedAction()
    {
        AIConfigComposer.PrepareConfig(id, id);
        TableConfiguration tableDto = DBService.FetchDatabaseFirstItem<TableConfiguration>(Restrictions.Eq("id", id));
        AIConfigComposer.UpdateTableDescription(tableDto);
        // Reads the row again after UpdateTableDescription, so the property step starts from what
        // is stored at that point.
        tableDto = DBService.FetchDatabaseFirstItem<TableConfiguration>(Restrictions.Eq("id", id));
        AIConfigComposer.GetPropertyDescription(tableDto, true, true, false, 0);
    }


    public void PrepareAiConfig()
    {
        AIConfigComposer.PrepareConfig(id, id);
    }

    public void PrepareTableDesc()
    {
        TableConfiguration tableDto = DBService.FetchDatabaseFirstItem<TableConfiguration>(Restrictions.Eq("id", id));
        AIConfigComposer.UpdateTableDescription(tableDto);
    }

    public void PreparePropertyDesc()
    {
        TableConfiguration tableDto = DBService.FetchDatabaseFirstItem<TableConfiguration>(Restrictions.Eq("id", id));
        AIConfigComposer.GetPropertyDescription(tableDto, true, true, false, 0);
    }

    public void UpdateTableDescription(string description)
    {
        TableConfiguration tableDto = DBService.FetchDatabaseFirstItem<TableConfiguration>(Restrictions.Eq("id", id));
        tableDto.description = description;
        DBService.Update(tableDto);
    }

    public void UpdatePropDescInXls(bool isVerified, bool overWrite)
    {
        using (ISession session = DBService.GetSession())
        {
            try
            {
                ICriteria propCriteria = session.CreateCriteria<PropertyConfiguration>();
                propCriteria.Add(Restrictions.Eq("modelId", id));
                propCriteria.Add(Restrictions.Eq("isXlsEntryMade", false));
                // A row qualifies if it has either a manual description or an AI description.
                propCriteria.Add(Restrictions.Or(Restrictions.IsNotNull("description"), Restrictions.IsNotNull("descriptionFromAI")));
                IList<PropertyConfiguration> propertyDtos = propCriteria.List<PropertyConfiguration>(); // filter entries based on model id and xls entry flag            
                // With isVerified false the properties are left as they are, but the table is
                // still marked unverified.
                if (isVerified && propertyDtos.Any())
                {
                    foreach (var propertyDto in propertyDtos)
                    {
                        propertyDto.isVerified = isVerified;
                        DBService.Update(propertyDto);
                    }
                }
                TableConfiguration tableDto = DBService.FetchDatabaseFirstItem<TableConfiguration>(Restrictions.Eq("id", id));
                tableDto.isVerified = isVerified;
                DBService.Update(tableDto);
                // PrepareList exports only verified rows that have an AI description and no XLS
                // entry, so rows matched above only through description are verified but not
                // written; exceptions are logged, not rethrown.
                AttributeManagement.PrepareList(id, overWrite: overWrite);
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}
