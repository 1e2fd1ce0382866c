using ZalmeVan.Essentials.Core.TableConfigurations;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Constants;
using Zalmevan.ProductCore.Essentials.PropertyNotifications;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate.SqlTypes;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Configurations.Attributes
{
    public class Attributes : IApp
    {
        /// <summary>
        /// Shared input type names that other code compares inputType against. They are static and
        /// not readonly, so assigning to them changes the value for every instance.
        /// </summary>
        public static string DateTimeFutureOptionsInputTypeName = "datetime-future-options";
        public static string DateTime2DaysDelayInputTypeName = "datetime-2days-delay";
        public static string DateTimeInputTypeName = "date-time";
        /// <summary>
        /// Members are virtual, which NHibernate needs so it can create proxies of this class.
        /// </summary>
        public virtual int attributeId {get; set; }

        public virtual string attributeName { get; set; }
        public virtual string attributeDisplayName { get; set; }

        public virtual int displayPriority { get; set; }

        /// <summary>
        /// Initialised to an empty list so callers can add items without a null check. The same
        /// holds for the placeholder style lists.
        /// </summary>
        public virtual List<string> propAssoc { get; set; } = new List<string>();

        public virtual string dataTransformationTypeString { get; set; }
        public virtual DataTransformationType dataTransformationType { get; set; }
        public virtual int? showOrder { get; set; }

        public virtual string? dataType { get; set; }

        /// <summary>
        /// SqlType is left out of JSON, so it is lost on a JSON round trip and has to be set again
        /// after deserialising.
        /// </summary>
        [JsonIgnore]
        public virtual SqlType? sqlType { get; set; }

        public virtual string inputType { get; set; } // table, list, checklist, vertical-tile, filter, networkMap, etc

        public virtual string? clientTransformer { get; set; }

        public virtual int width { get; set; }

        public virtual string? defaultStaticOptionsPropertyName { get; set; } // key from the defaultStaticOptions. Which is inserted at the time of installation.
        
        public virtual string? isMultiSelection { get; set; }

        public virtual List<string> allowedPlaceholderStyles { get; set; } = new List<string>();
        public virtual List<string> deniedPlaceholderStyles { get; set; } = new List<string>();

        public virtual bool isNullable { get; set; }

        /// <summary>
        /// Priority used to display the column toggle in IF
        /// </summary>
        public virtual int intelligentFilterColumnPriority { get; set; } = 0;

        /// <summary>
        /// If the > 0 Indicates the attribute should show in details
        /// </summary>
        public virtual int attributeDetailFlag { get; set; } = 0;

        /// <summary>
        /// List of filter operators to be used in IF.
        /// </summary>
        public virtual int? operators { get; set; }

        public virtual string attributeDescription { get; set; }

        /// <summary>
        /// Icon image
        /// </summary>
        public virtual string icon { get; set; } = null;

        public virtual string shortName { get; set; } = null;

        /// <summary>
        /// could be use to take value from logged in user info
        /// </summary>
        public virtual List<string> globalIdentifier { get; set; } = null;

        /// <summary>
        /// Could be used to display link within the application
        /// </summary>
        /// <code>
        /// [
        ///     {
        ///         "linkText": "Virtual Machines",                                          //name to display 
        ///         "dataViewIdentifier":"azureDefenderInstalledVms",                        // if navigates us to the other data veiw 
        ///         "pageNumber":"*[1]",
        ///         "pathNameString": "url.position_1_endpoint.name",                       //path name 
        ///         "parentLink": false,                                                     //if this attribute is available on child data view.
        ///         "parentAttribute":"{resourceGroupName}, {computerName}",                 //where to take parent data from parent view
        ///         "mntrsPageNumber": 10,                                                   //monitors page number if this interlink is for monitors
        ///         "filtersQuery": "(endpoint.virtualMachine equal \"{{item.id}}\")",      //filters query if this link needs to be resubmitted again
        ///         "forRowHeaderCell": true,                                              //for row component. this should only have full path name and one model true only.
        ///         "modelAssoc":"vm",                                                       // model of this attribute
        ///         "ifPageNumber":"*[23]",                                                  //intelligent filer page number
        ///         "keysToQuery":"resourceGroupName=resourceGroupName&&name=computerName", //keys to store to generate next filter dataview
        /// </code>
        public virtual List<Dictionary<string, Object>> interLinks { get; set; } = null;

        /// <summary>
        /// In case of single selection - text / button / notice
        /// case of multiple selection - Pill
        /// </summary>
        public virtual string color { get; set; } = null;

        public virtual string persistentModel { get; set; } = null;

        public virtual string detailedViewType { get; set; } = null; // this will be used to show the attribute in the detail view

        /// <summary>
        /// It is mapped to the PS-Enum identifier and will be used to fetch the list options from the enum. 
        /// e.g "AuditSettingsCategory" for audit centre. 
        /// It is defined by product maintainer
        /// It will overwrite the defaults dynamic options
        /// </summary>
        public virtual string psEnumIdentifier { get; set; } = null; // can be used to identifier the PS Enum identifier

        public virtual string sampleInputValueAsString { get; set; }

        public virtual ValueInfo? valueInfo { get; set; } = null;

        // if attribute is at least 1 attribute that will be used in Across Entity Notifications
        public virtual List<NotificationType>? notificationTypes { get; set; } = null;

        public virtual AttributeTag? attributeTag { get; set; } = null;// NotificationTag determines what non numeric data type could be monitored.
                                                    // none:      incompitaible/or not meaninngful data type
                                                    //            e.g Datetime / CSV format.
                                                    // absolute:  for any numeric data type e.g os versions / os build
                                                    //            it checks only availability.
                                                    // keyword:   strings could be checed for existing for a part [similar to absolute but described to
                                                    //            user as a keyword]
                                                    // all:       integer / floats / longint and any number thereof , e.g AvgCpuUsages / stoarg usage
                                                    //            it will monitor/catch the avg , min, max , trend [up/down] etc
                                                    //            the range box for this will be displayed.
                                                    // time:      Datetime format

        public virtual string?  notificationFriendlyName {get; set;} = null;

        /// <summary>
        /// This plain defaultValue property is separate from the defaultSettings value that
        /// GetDefaultValueFromAttributeSettings reads.
        /// </summary>
        public virtual string? defaultValue { get; set; } = null;// For Enhanced DynamicOptions:  
                                                                 //      multioptionIdentifier  & staticOptionDefaultValueParam , 
                                                                 //      when we choose current then from dynamic options(will be replaced by inherit)
                                                                 //      timezoneIdentifier   for getting client timezone /source
        public virtual string changeType { get; set; } = null;

        public virtual bool changeTrack { get; set; } = false;

        //string to carry modified path of php event callback file generated during  ccnfigurations build at server side
        public virtual string changeTrackCallbackClass { get; set; } = null;

        //Multiple callback files provision 
        public virtual List<string> changeTrackCallbackFunction { get; set; } = null;

        //php event callback file path and function name can be saved in this 'AttributeCallBackFunction'
        public virtual Dictionary<string, string> AttributeCallBackFunction { get; set; } = null;

        /// <summary>
        /// Bit flags: 2 marks frontend only and 4 marks analytics database only.
        /// </summary>
        public virtual int roleFlag { get; set; } = 0; // 2 frontendonly 4 analyticsdb only


        [GlobalAttributeHandler]
        public virtual string attributeInfo { get; set; } = null;

        public virtual bool isReadOnly { get; set; } // Dynamic Options - only for view, Hide Non-Dynamic buttons in IF


        public virtual bool isMsGraphAttribute { get; set; }
        public virtual bool isDeprecated { get; set; }
        public virtual bool isRetiring { get; set; }


        public virtual string sourceDependent { get; set; } = null; // sourceDependent attribute name and its value which is [or/and][true/false]
                                                                    // like >> IS_AZURE_AD_CONNECTED=true&&AZURE_CONNECTION_STATE=true

        public virtual int licenseType { get; set; } // Could be used to identify the license type for the attribute
        public virtual bool isSortingDisabled { get; set; } = false;// disables sorting from both client and server side

        #region Management Attributes
        public virtual string? managementDataSource { get; set; }
        public virtual string managementAttributeName { get; set; }
        public virtual Type managementDataType { get; set; }
        /// <summary>
        /// The string form of managementDataType, stored as an assembly-qualified name so the Type
        /// can be cached and restored. Reading it gives null when no Type is set.
        /// </summary>
        public virtual string? managementDataTypeAsString 
        {
            get
            {
                return managementDataType?.AssemblyQualifiedName;
            }
            set {
                // Null or empty input leaves the current Type unchanged. If a name cannot be
                // resolved, Type.GetType returns null and the Type is cleared.
                if (!string.IsNullOrEmpty(value)) managementDataType = Type.GetType(value);
            }
        } // Temporary planning to store Type as AssemblyQualifiedName for cache
        public virtual string managementGlobalIdentifier { get; set; }
        public virtual string managementFunction { get; set; }
        public virtual bool managementCanUpdate { get; set; }


        public virtual string managementAttributeDataType { get; set; }
        public virtual string managementInputType { get; set; }
        public virtual Dictionary<string, object> managementInputTypeConfig { get; set; } = null;
        public virtual string? managementDefaultStaticOptionsPropertyName { get; set; } // key from the defaultStaticOptions. Which is inserted at the time of installation.
        public virtual bool isGlobalDateSourceColumn { get; set; } = false;// True if the column is a shared/global column between global and static columns

        /// <summary>
        /// 1 is Rest, 2 is PS Backend, 3 is Assessment. 0 means no source has been set.
        /// </summary>
        public virtual int managementSourceId { get; set; } = 0; // Source of selected entity which is Rest / PS Backend / Assessment source => 1/2/3
        public virtual string? managementSourceModel { get; set; } // CSV file location for PS or GraphAPI model identifier for MRS



        public virtual int managementFunctionId { get; set; } // Function id used for retrieving attribute value
        public virtual string? managementValueGetterFunction { get; set; } // retrieve value function used by backend
        public virtual string? managementServerSideValidationFunction { get; set; } // Update validation function used by CSV source Entities that validates value before entrusting to Worker Daemon. Also validates this on Worker Daemon
        public virtual string? managementRuntimeGenerator { get; set; } // If the attribute is PS_CUSTOM type. RunTime generator function is used to generate the PS_CUSTOM
        public virtual string? managementIntensiveServerSideValidationFunction { get; set; } = null; // Intensive Update validation function used by CSV source Entities that validates value before entrusting to Worker Daemon. And it only validate on Worker Daemon.

        public virtual bool managementAvoidAttributeInCSV { get; set; } = false; // Don't show this attribute in CSV - mostly used for resource identifier like groupId but no need to show it
        public virtual string managementClientTransformer { get; set; } = null; // Client transformer transforms backend value to client understandable value. e.g date formatter and etc

        public virtual Dictionary<string, Object> attributeSettings { get; set; } = null;// if any thing need to be configured like PD Needs [need css, jsgrid, input type, filterable, and etc]

        public virtual bool managementIsPropertyGettable { get; set; } = false; // Get attribute value without any queue or other means.



        #endregion Re-structure

        #region JSON STORED ENTITY MODEL
        public virtual bool isDataStoredAsJson { get; set; } = false; // Whether the data (of the corresponding attribute - often nested) is fetched directly using JSON method.
        /// <summary>
        /// Zero is the enum's default value, and it is only read when isDataStoredAsJson is true.
        /// </summary>
        public virtual JsonStoredType jsonStoredType { get; set; } = 0; // Only has meaning when isDataStoredAsJson is true
        #endregion

        #region Grouping

        /// <summary>
        /// Keyed by classification, so an attribute belongs to at most one group per classification
        /// type. Starts empty, never null.
        /// </summary>
        public virtual Dictionary<GroupClassificationType, string> groupName { get; set; } = new Dictionary<GroupClassificationType, string>(); // defines the group name the attribute is mapped to. e.g visibility for visibility group. 

        /// <summary>
        /// Per classification: group name, then setting name, then value. Starts empty, never null.
        /// </summary>
        public virtual Dictionary<GroupClassificationType, Dictionary<string, Dictionary<string, object>>> groupSettings { get; set; } = new Dictionary<GroupClassificationType, Dictionary<string, Dictionary<string, object>>>();
        #endregion

        /// <summary>
        /// New attributes default to Insights columns unless a type is set.
        /// </summary>
        public virtual AttributeType columnType { get; set; } = AttributeType.Insights;





        /// <summary>
        /// Reads attributeSettings["defaultSettings"].defaultValue dynamically, so it works when
        /// the settings hold parsed JSON objects. Returns null when there are no settings, no
        /// defaultSettings entry, no defaultValue, or the lookup throws. A string default comes
        /// back as a plain string and any other value comes back as stored.
        /// </summary>
        public virtual object? GetDefaultValueFromAttributeSettings()
        {
            try
            {
                // All three checks are needed: the dictionary may be null, the key may be absent
                // (the indexer would throw), and the key may map to null.
                if (attributeSettings != null && attributeSettings.ContainsKey("defaultSettings") && attributeSettings["defaultSettings"] != null)
                {
                    dynamic defaultSettings = attributeSettings["defaultSettings"];
                    // A JSON null here may surface either as C# null or as a JValue wrapping null.
                    // Only the C# null case returns early; the other falls through to the final
                    // return unchanged.
                    if (defaultSettings.defaultValue == null) return null;
                    else if (defaultSettings.defaultValue is JValue && ((JValue)defaultSettings.defaultValue).Value is string)
                    {
                        // The JValue is unwrapped so callers get a string rather than a Json.NET
                        // token. Only string-typed JValues take this path, so Value is not null
                        // here.
                        string? attributeDefaultValue = ((JValue)defaultSettings.defaultValue).Value.ToString();
                        // An empty string default is treated as an error and turned into null, so
                        // callers never receive "" as a default value. The attributeId in the log
                        // identifies the offending column.
                        if (attributeDefaultValue.Length == 0)
                        {
                            Log.Error($"attribute should not have default value set as empty string {attributeId}");
                            attributeDefaultValue = null;
                        }
                        return attributeDefaultValue;
                    }
                    else return defaultSettings.defaultValue;
                }
            }
            catch (Exception ex) 
            {
                // Any failure in the dynamic lookup is logged and swallowed, and the method falls
                // through to return null. A malformed settings object therefore reads as having no
                // default.
                Log.Exception(ex, "error while reterivind default value");
            }
            return null;
        }

        /// <summary>
        /// True only when defaultSettings.visibility.mandatory is present and truthy. A missing
        /// settings dictionary, a missing section, a null flag or any exception all give false, so
        /// a column counts as optional unless it is explicitly marked mandatory.
        /// </summary>
        public virtual bool checkAttributeIsMandatory()
        {
            try
            {
                if (attributeSettings != null && attributeSettings.ContainsKey("defaultSettings") && attributeSettings["defaultSettings"] != null)
                {
                    dynamic defaultSettings = attributeSettings["defaultSettings"];
                    // ContainsKey and the indexer are bound at runtime, so defaultSettings must be
                    // a type that offers both, such as a JObject or a dictionary. Anything else
                    // throws, and the catch below turns that into false.
                    if (defaultSettings != null && defaultSettings.ContainsKey("visibility") && defaultSettings["visibility"] != null)
                    {
                        dynamic visibility = defaultSettings["visibility"];
                        if (visibility.mandatory == null) return false;
                        // The value is converted to bool at runtime. A non-boolean flag, such as
                        // the string "true", throws and is reported as not mandatory through the
                        // catch.
                        return visibility.mandatory;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, so validation that relies on this flag
                // never fails because of bad settings. It just treats the column as optional.
                Log.Exception(ex, "error while checking mandatory field");
            }
            return false;
        }
    }
}
