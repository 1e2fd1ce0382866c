/*
 * Stores enum rows (identifier, key, value) that are loaded from Excel sheets into the database,
 * and serves them as paged, searchable column values for an attribute. initialize reads the
 * CustomPsEnumMetaData sheet. For each row whose version changed, updateEnumValueInDb upserts the
 * rows of the named sheet, and only then is the metadata saved. getUniqueValuesInColumn checks
 * report and delegation access, then queries these rows through ReportHelper. It filters by the
 * numeric id that CustomPsEnumMetaData resolves for the enum identifier. The static dictionaries
 * are process-wide and shared by every instance.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.CustomAttributeValues.PersistentObjects;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using Zalmevan.ProductCore.Essentials.Reporting;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Persistence;
using System;
using System.Linq;
using Zalmevan.ProductCore.Persistence.Extensions.Paging;

namespace Zalmevan.ProductCore.Essentials.CustomAttributeValues
{
    public class CustomPsEnumValues : ICustomAttributeValue
    {

        public virtual long enumIdentifier { get; set; }

        public virtual string enumKey { get; set; }

        public virtual string enumValue { get; set; }

        /// <summary>
        /// Written by addValuesToUniqueIdentifier, which overwrites an existing entry for the same
        /// identifier instead of throwing.
        /// </summary>
        public static IDictionary<string/*psenumIdentifier*/, int/*uniqueIdentifierInCustomPsEnumMetaData*/> uniqueIdentifierFromAttributes = new Dictionary<string, int>();
        public static IDictionary<string/*globalIdentifier*/, string/*psenumIdentifier*/> GlobalIdenfierToPsEnumIdenfierMap = new Dictionary<string, string>();
        public static IDictionary<int , bool/*IsKeyValue*/> keyValueAttributes = new Dictionary<int, bool>();

        public static int reportId = 130001;
        /// <summary>
        /// Identity is the pair enumIdentifier and enumValue, matching the composed id in
        /// CustomPsEnumValuesMap; enumKey takes no part in equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            var rht = (CustomPsEnumValues)obj;
            return (this.enumIdentifier == rht?.enumIdentifier && this.enumValue == rht?.enumValue);
        }

        public override int GetHashCode()
        {
            // The hash comes from the joined text, so identifier 5 with value "Red" hashes the
            // string "5|Red", consistent with Equals.
            return string.Join("|", new List<object> { this.enumIdentifier, this.enumValue }).GetHashCode();
        }


        public static void loadFromFromExcel(string sheetName, string filePath)
        {
            ExcelLoader.LoadExcelSheet1<CustomPsEnumValues>(filePath, sheetName, addValuesToDb);
        }

       
        public static bool addValuesToDb(CustomPsEnumValues psEnumValue)
        {
            return DBService.Insert(psEnumValue);
        }

        public static void addValuesToUniqueIdentifier(string identifier, int uniqueId)
        {
            uniqueIdentifierFromAttributes[identifier] = uniqueId;
        }

        
        /// <summary>
        /// cahedResult, when given, is a list whose first entry is the persistent model name and
        /// whose optional second entry overrides attribute.psEnumIdentifier. Every early return and
        /// any caught exception yield the empty or partly filled PagedList instead of throwing.
        /// </summary>
        public virtual object getUniqueValuesInColumn(int pageNumber, int pageSize, string searchString, Attributes attribute, int sourceReportId, object cahedResult = null)
        {
            PagedList<CustomPsEnumValues> ret = new PagedList<CustomPsEnumValues>();
            try
            {
                string persistentModel = null;
                string psEnumIdentifier = attribute.psEnumIdentifier;
                if (cahedResult != null)
                {
                    var cp = (List<string>)cahedResult;
                    persistentModel = cp.FirstOrDefault();
                    if (cp.Count > 1 && !cp[1].IsNullOrEmpty())
                        psEnumIdentifier = cp[1];
                }
                
                //when source report is zero , should not proceed with the flow, because there is no way to verify tenant id
                if ((reportId == 0) && persistentModel == null)
                {
                    return ret;
                }

                //when source report is null means , it could be a starting page, where there is no source report id
                else if (reportId != 0 && !ReportAccessVerifier.Verify(sourceReportId))
                    return ret;

                //if Persistent model is of type privilege, let me see if you have access to it
                if (!DelegationMapping.HasAccess(ReportConfigCache.GetPersistentModelType(persistentModel, true),
                    DelegationContext.GetCurrentContext().userId))
                    return ret;


                // Rows are filtered to the resolved numeric enum id, narrowed by a Like match on
                // enumValue when a search string is given, and sorted by enumValue.
                if (ReportAccessVerifier.Verify(sourceReportId))
                {
                    var uniqueId = getUniqueIdForPsEnumIdetifier(psEnumIdentifier);
                    var easyFilters = new List<ReportRule>()
                {
                    ReportRule.Create<CustomPsEnumValues>("enumIdentifier",
                    ComparisonOperator.Equal, uniqueId),
                };

                    if (!searchString.IsNullOrEmpty())
                        easyFilters.Add(ReportRule.Create<CustomPsEnumValues>("enumValue", ComparisonOperator.Like, searchString));

                    var reportConfig = new ReportDetails();
                    reportConfig.easyFilterForServer = easyFilters;
                    reportConfig.reportId = reportId;
                    reportConfig.sortOptions = new Dictionary<string, int>()
                {
                    { "enumValue" , 1 }
                };
                    var attributeValue = AttributesCache.GetAttributeInfo(typeof(CustomPsEnumValues).FullName, "enumValue");
                    var attributeKey = AttributesCache.GetAttributeInfo(typeof(CustomPsEnumValues).FullName, "enumKey");
                    var customPsEnumvalues = ReportHelper.GetReportRawData<CustomPsEnumValues>(reportConfig, pageSize, pageNumber);
                    var items = customPsEnumvalues;


                    // TotalPages is derived from the number of returned rows, not from a total
                    // count, which stays -1. For example, 7 rows with pageSize 10 give 7 / 10 = 0,
                    // and the remainder of 7 raises it to 1. A pageSize of 0 leaves TotalPages
                    // unset.
                    var totalItems = items.Count;
                    ret.PageSize = pageSize;
                    ret.PageIndex = pageNumber;
                    ret.TotalCount = -1L;
                    if (pageSize != 0)
                    {
                        ret.TotalPages = totalItems / pageSize;
                        if (totalItems % pageSize > 0)
                            ret.TotalPages++;
                    }

                    ret.CurrentItemsSize = items.Count;
                    ret.Items = new List<object>();
                    bool isKeyValue = false;
                    isKeyValue = CustomPsEnumMetaData.isKeyValuePairEnum(psEnumIdentifier);

                    // RawItems is keyed by insertion position (0, 1, 2, …) so each entry lines up
                    // with the same index in Items. It holds the key for key-value enums and
                    // otherwise the displayed value.
                    ret.RawItems = new Dictionary<int, object>();
                    foreach (var item in items)
                    {
                        ret.Items.Add(item.enumValue);
                        if (isKeyValue)
                            ret.RawItems[ret.RawItems.Count] = item.enumKey;
                        else
                            ret.RawItems[ret.RawItems.Count] = item.enumValue;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }

            return ret;
        }

        public static void initialize(string fileLocation)
        {
            // The values sheet is upserted before the metadata is saved, so metadata marked
            // updated already has its rows in the database.
            ExcelLoader.LoadExcelSheet1<CustomPsEnumMetaData>(fileLocation, "CustomPsEnumMetaData", custompsEnumMetaData =>
            {
                if (custompsEnumMetaData.isVersionUpdated())
                {
                    updateEnumValueInDb(fileLocation, custompsEnumMetaData.sheetName);
                    CustomPsEnumMetaData.add(custompsEnumMetaData, true); // update the infomration in DB
                }

                return true;
            });
        }


        public static void updateEnumValueInDb(string fileLocation, string sheetName)
        {

            ExcelLoader.LoadExcelSheet1<CustomPsEnumValues>(fileLocation, sheetName, psEnumValue =>
            {
                // Rows are upserted because the sheet may repeat rows already stored under the
                // same composite id.
                DBService.InsertIfUpdateFails(psEnumValue); // insert all the value into DB
                return true;
            });


        }

        /// <summary>
        /// A known psEnumIdentifier returns true with a null result. Otherwise the first global
        /// identifier found in the case-insensitive map returns true, with the mapped psEnum
        /// identifier as the result.
        /// </summary>
        public virtual bool isCustomValueAttribute(Attributes attribute, out object result, int? reportId = null, string persistentModel = "")
        {
            result = null;
            if (CustomPsEnumMetaData.isPsEnumIdentifier(attribute.psEnumIdentifier))
                return true;

            if (attribute.globalIdentifier != null)
            {
                foreach (string globalIdentifier in attribute.globalIdentifier)
                {
                    if (GlobalIdenfierToPsEnumIdentifer.contains(globalIdentifier))
                    {
                        result = GlobalIdenfierToPsEnumIdentifer.getPsEnumIdenfier(globalIdentifier);
                        return true;
                    }
                }
            }
            return false;
        }

        public virtual int getUniqueIdForPsEnumIdetifier(string psEnumIdentifier)
        {
            return CustomPsEnumMetaData.getUniqueId(psEnumIdentifier);
        }

    }
}
