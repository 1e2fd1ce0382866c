using MessagePack;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;

namespace Zalmevan.ProductCore.Essentials.ReportBoard
{
    /// <summary>
    /// Config Attributes while returning for view
    /// </summary>
    public class LabelConfig
    {
        /// <summary>
        /// Used to indicate the precedence of the edition available   
        /// </summary>
        public int editionLabel { get; set; }
        /// <summary>
        /// Values<editions.Basic,editions.Standard,editions.Premium>
        /// </summary>
        public HashSet<int> availableEditions { get; set; }

        /// <summary>
        /// For Feature are newly Added or only First item report added for board
        /// </summary>
        public bool isNew { get; set; }

        /// <summary>
        /// For Make Tag: "Beta"
        /// </summary>
        public bool isBeta { get; set; }

        /// <summary>
        /// For Make Tag: "Preview"
        /// </summary>
        public bool isPreview { get; set; }

        /// <summary>
        /// For Make Tag: "Partial New"
        /// </summary>
        public bool isPartialNew { get; set; }

        /// <summary>
        /// For Make Tag: "Deprecated"
        /// </summary>
        public bool isDeprecated { get; set; }
        /// <summary>
        /// For Make Tag: "Retiring"
        /// </summary>
        public bool isRetiring { get; set; }

        /// <summary>
        /// Values<AvailablePacks.EnterpriseFree,AvailablePacks.Delegated,AvailablePacks.Free,AvailablePacks.AdvancedFree,AvailablePacks.SelfService>
        /// </summary>
        public HashSet<long> availableIn { get; set; } = new HashSet<long>();

        public LabelConfig()
        {
            availableEditions = new HashSet<int>();
        }

        /// <summary>
        /// update is tag from json if present
        /// </summary>
        /// <param name="dataJson"></param>
        public void prepareLables(Dictionary<string, object> dataJson)
        {
            // Only keys that are present override the values; each value must be a boxed bool, or
            // the cast throws.
            if (dataJson != null && dataJson.Count > 0)
            {
                if (dataJson.ContainsKey("isBeta"))
                {
                    isBeta = (bool)dataJson["isBeta"];
                }
                if (dataJson.ContainsKey("isPreview"))
                {
                    isPreview = (bool)dataJson["isPreview"];
                }
                if (dataJson.ContainsKey("isNew"))
                {
                    isNew = (bool)dataJson["isNew"];
                }
                if (dataJson.ContainsKey("isDeprecated"))
                {
                    isDeprecated = (bool)dataJson["isDeprecated"];
                }
                if (dataJson.ContainsKey("isRetiring"))
                {
                    isRetiring = (bool)dataJson["isRetiring"];
                }
            }
        }

        /// <summary>
        /// set values of editions and available ins of current item
        /// </summary>
        /// <param name="editions"></param>
        /// <param name="availableInPacks"></param>
        public void SetAvailableEditions(HashSet<int> editions, HashSet<long> availableInPacks)
        {
            // The first element of the set becomes editionLabel, so with a HashSet the result
            // depends on the order items were added.
            if (editions != null && editions.Count > 0)
            {
                availableEditions = editions;
                editionLabel = editions.First();
            }
            // availableInPacks must not be null, or this line throws.
            if (availableInPacks.Count > 0)
            {
                availableIn = availableInPacks;
            }
        }

        /// <summary>
        /// Set Props based on different return Config(Only for showing tags, doesnt play any role in core reqeuirement)
        /// </summary>
        /// <param name="config"></param>
        /// <param name="dataJson"></param>
        public void SetDataFromReturnConfig(ReturnConfig config, Dictionary<string, object> dataJson = null)
        {
            // The return config sets the tags first; dataJson can then override some of them.
            if (config != null)
            {
                SetAvailableEditions(config.editions, config.availableInPacks);
                isPartialNew = config.isPartialNew;
                isDeprecated = config.isDeprecated;
                isRetiring = config.isRetiring;
                isNew = config.isNewItem;
                if (dataJson != null)
                {
                    prepareLables(dataJson); // to check if data json contains other props to be tagged in UI
                }
            }
        }
    }

    /// <summary>
    /// Base class for each item in LHS Menu
    /// </summary>
    public abstract class SidebarObject
    {
        /// <summary>
        /// Id of the current item in sidebar
        /// </summary>
        public int id { get; set; }

        /// <summary>
        /// Name of the item
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Description is needed for item
        /// </summary>
        public string description { get; set; }

        /// <summary>
        /// Material Icon to be assigned
        /// </summary>
        public string icon { get; set; }

        /// <summary>
        /// Mapping key for each item in reportgroups.tsv if needed
        /// </summary>
        public string mappingKey { get; set; }

        /// <summary>
        /// Config can be defined for respective item to ship frontend data required
        /// </summary>
        public Dictionary<string, string> mappedConfig { get; set; }

        /// <summary>
        /// To store current items child menus, its a  recursive data structure
        /// <id> - <SidebarObject>
        /// </summary>
        public Dictionary<int, SidebarObject> menus { get; set; }

        /// <summary>
        /// Used in new Report Config
        /// Node Id of current item, eg: for report 201-1-1 here 1 is report Dictionary Id it will be considered as nodeId
        /// </summary>
        public long nodeId { get; set; }

        /// <summary>
        /// To store name of the current item to which it is linked, can be used in both report and group
        /// </summary>
        public string linkedToName { get; set; }

        /// <summary>
        /// To store key(Created by passing respecitve report Id and scope) to which it is linked, can be used in both report and group
        /// </summary>
        public string linkTo { get; set; }

        /// <summary>
        /// Property used to store the auto generated id from database
        /// </summary>
        public int seqId { get; set; }

        /// <summary>
        /// Stores the parent Node of the current item (Id and nodeType) [Important]
        /// </summary>
        public Dictionary<int, Dictionary<string, object>> parentNodes { get; set; }

        /// <summary>
        /// It stores the sequence of ids added in menus Dictionary (its used for maintaining sequence)
        /// </summary>
        public List<int> order { get; set; }

        /// <summary>
        /// Json data for storing variable json
        /// </summary>
        public Dictionary<string, object> dataJson { get; set; }

        /// <summary>
        /// Its used dynamically for laid out config
        /// </summary>
        public bool isDisabled { get; set; }

        /// <summary>
        /// Its used dynamically to store current item selection specific config, also used to count selected items
        /// </summary>
        public SelectionConfig selection { get; set; }

        /// <summary>
        /// Its used dynamically to store current item delegation specific config, also used to count delegated items
        /// </summary>
        public DelegationConfig delegationConfig { get; set; }

        /// <summary>
        /// Its used dynamically to store current item labelConfig specific config which label needs to be rendered on FrontEnd
        /// </summary>
        public LabelConfig labelConfig { get; set; }
        /// <summary>
        /// Property to store url of first navigatble item( Currenty used only for reports)
        /// </summary>
        public string firstItemUrl {get;set;}

        public SidebarObject()
        {
            menus = new Dictionary<int, SidebarObject>();
            nodeId = 0;
            parentNodes = new Dictionary<int, Dictionary<string, object>>();
            order = new List<int>();
            labelConfig = new LabelConfig();
            delegationConfig = new DelegationConfig();
            selection = new SelectionConfig();
        }

        /// <summary>
        /// Used to update Config of current item based on current items data and its next level items they are returned from BE(no need of UI implementation)
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sourceData"></param>
        /// <param name="returnConfig"></param>
        /// <param name="sourceId"></param>
        /// <param name="toIncludedInDelegation"></param>
        public void UpdateProps<T>(
            T sourceData
            , ReturnConfig returnConfig
            , int sourceId
            , bool toIncludedInDelegation = false
            )where T : class
        {
            // The local delegation flag is computed from the source, and the
            // toIncludedInDelegation parameter is not read.
            var toIncludeIndelegation = ReportBoard.toIncludeIndelegation(sourceData, sourceId);
            // Disabling for loaded config
            isDisabled = ReportBoard.IsDisabledDueToLicense(this, returnConfig.isAllowed);

            // Assigning Label config based on return config and json data
            labelConfig.SetDataFromReturnConfig(returnConfig, dataJson);

            // Calculating total delegated count
            var delegationSource = delegationConfig.GetSource(sourceData);
            // The delegation count needs the include flag resolved for this source.
            delegationConfig.UpdateProps(delegationSource, returnConfig, toIncludeIndelegation);

            // Update item count
            ReportBoard.SetItemCountData(this, returnConfig);
            firstItemUrl=returnConfig.firstItemUrl;
        }


        /// <summary>
        /// Method used while building Board navigation in both site and scope levels .
        /// Utility method to overcome duplication while updating order for each object
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sourceData">Object on which we need to add current item (site or scope object) </param>
        /// <param name="targetObject">Current itemAt which we needs to add (site, scope, group, report) </param>
        /// <param name="objectToAdd">Item to be added</param>
        /// <param name="forceIncrement">used in new board item of type group against new api, as the root id is of type BoardItem so increment not done by default</param>
        /// <returns></returns>
        public bool updateMenus<T>(T sourceData, SidebarObject targetObject, SidebarObject objectToAdd, Dictionary<string, object> data, int sourceId = 0, bool forceIncrement = false) where T : class
        {
            // Returns true when the item may appear in the menu, including when it was already
            // present and not re-added.
            var addToLhsMenu = true;
            try
            {
                var toIncludeIndelegation = ReportBoard.toIncludeIndelegation(sourceData, sourceId);

                // In dev mode, only entries with isDev true are shown; outside dev mode, only
                // entries with isDev false. An explicit addToLhsMenu entry overrides this.
                addToLhsMenu= data != null && data.ContainsKey("isDev") ? ((bool)data["isDev"] == AppEnvironment.AppConfig.IsDevMode) : true; // For main dev menu popping items
                if(data != null)
                {
                    if(data.ContainsKey("isDev"))
                    {
                        addToLhsMenu = (bool)data["isDev"] == AppEnvironment.AppConfig.IsDevMode;
                    }
                    if(data.ContainsKey("addToLhsMenu"))
                    {
                        addToLhsMenu = Convert.ToBoolean(data["addToLhsMenu"]);
                    }
                }

                // menus and order are updated together so order stays in step with the dictionary
                // keys.
                if (addToLhsMenu && targetObject.menus.NotContainsKey(objectToAdd.id)) // Just to ensure no duplication occurs in case flow changes
                {
                    targetObject.menus.Add(objectToAdd.id, objectToAdd);
                    targetObject.order.Add(objectToAdd.id);

                    // First Saved Menu Will Have id 0 in case of report and group
                    // In case of report element menu its not applicable as its inbuilt
                    if ((!(sourceData is BoardItem) || (sourceData is BoardItem && objectToAdd.id > 0)) || forceIncrement) // Conditions to check incrementable instances
                    {
                        targetObject.selection.IncrementTotalCount(toIncludeIndelegation);
                    }
                }
                
            }
            catch(Exception e)
            {
                // Errors are logged and swallowed, so a partly added item can leave menus updated
                // but the count not incremented.
                Log.Exception(e);
            }
            return addToLhsMenu;
        }
    }
    
    /// <summary>
    /// Sidebarobject is abstract if needed create other child Objects to include
    /// </summary>
    public class GeneralSideBarObject : SidebarObject
    {
    }

    /// <summary>
    /// Menu can have multiple items
    /// </summary>
    public class SideBarItemObject : SidebarObject
    {
        /// <summary>
        /// Type used for getting delegation data and enterprise nodes data
        /// </summary>
        public int type { get; set; }

        /// <summary>
        /// Navigatable url for item without scope
        /// </summary>
        public string urlWithoutScope { get; set; }

        /// <summary>
        /// report path
        /// </summary>
        public string path { get; set; } // just to pass route when switching scope
    }

    /// <summary>
    /// For Api Interactions
    /// </summary>
    public class ReturnConfig
    {
        /// <summary>
        /// To store if user has allwoed to use the current item in the specified products
        /// </summary>
        public bool isAllowed { get; set; }
        /// <summary>
        /// To store if current node needs to show the newtag
        /// </summary>
        public bool isNewItem { get; set; }
        /// <summary>
        /// To store if current report/group/site/scope has partial new
        /// </summary>
        public bool isPartialNew { get; set; }
        /// <summary>
        /// To store if current report/group/site/scope is deprecated
        /// </summary>
        public bool isDeprecated { get; set; }
        /// <summary>
        /// To store if current report/group/site/scope is retiring
        /// </summary>
        public bool isRetiring { get; set; }

        /// <summary>
        /// To store total count of itmes present in current report/group/site/scope (This is to count total report/groups in scope and total report/group present in site as well as total number of site present)
        /// </summary>
        public int itemCount { get; set; }

        /// <summary>
        /// Url of the first item in current report/group/site/scope
        /// </summary>
        public string firstItemUrl {get;set;}

        /// <summary>
        /// To store how many items of the same are present in the current report/group/site/scope
        /// eg:- How many users are present in scope X
        /// key:type
        /// value:Item count
        /// </summary>
        public Dictionary<int, int> itemCountByType { get; set; } = new Dictionary<int, int>();

        /// <summary>
        /// To store the editions in which the current report item is present
        /// </summary>
        public HashSet<int> editions { get; set; } = new HashSet<int>();

        /// <summary>
        /// To store the paks in which the current report item is present
        /// </summary>
        public HashSet<long> availableInPacks { get; set; } = new HashSet<long>();

        /// <summary>
        /// To store the distinct source name of the item which side menu is being processed (Ex: If the current item is users node, then we will store "users" in this property )
        /// </summary>
        public HashSet<string> linkedSources { get; set; } = new HashSet<string>();

        /// <summary>
        // To store the distinct source name of the item which side menu is being processed (Ex: If the current item is users node, then we will store "users" in this property )
        /// key:type : For Specific Delegation
        /// value:sources : Combined distinct Source Names which use the current node
        /// </summary>
        public Dictionary<int, HashSet<string>> sourceByDelegationId = new Dictionary<int, HashSet<string>>();

        /// <summary>
        /// Method to increment item count based on type
        /// </summary>
        /// <param name="type"></param>
        /// <param name="inc"></param>
        public void AddItemCountByType(int type, int inc = 1)
        {
            // Creates the entry at zero on first use, so repeated calls build up a total; for
            // example, three calls with inc 1 give 3.
            if (itemCountByType.NotContainsKey(type))
            {
                itemCountByType.Add(type, 0);
            }
            itemCountByType[type] += inc;
        }

        /// <summary>
        /// Utility Method to add source of item which will be later used to fill the multiple tabs in delegation in the current report/group/scope/site
        /// </summary>
        /// <param name="type"></param>
        /// <param name="unqiueString"></param>
        public void AddSourceByType(int type, string unqiueString)
        {
            // Sources are grouped by delegation id, not by type, so different types sharing one
            // delegation are merged into a single set.
            var delegationId = DelegatedItemCache.GetDelegationId(type);
            if (sourceByDelegationId.NotContainsKey(delegationId))
            {
                sourceByDelegationId.Add(delegationId, new HashSet<string>());
            }
            sourceByDelegationId[delegationId].Add(unqiueString);
        }
    }
}
