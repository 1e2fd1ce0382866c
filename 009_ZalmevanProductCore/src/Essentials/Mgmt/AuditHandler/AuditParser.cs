/*
 * Turns the property lists of audit events into dictionaries of values that a revert step can
 * apply, keyed by lowercase "type:property" names or by attribute ids. AuditParseHandler is the
 * entry point: it finds each parser method by name through reflection and calls it with one
 * source's deserialized audit rows. Most parsers first flatten those rows into name/value pairs
 * with LoadData. Initialize can add more property-to-target mappings from the GlobalIdentifier
 * sheet, so it must run before parsing if those entries are needed. GetOldvaluefromDB reads from
 * the shared objectdetail dictionary, so callers must fill it before ParseManager or
 * ParseForMailbox run.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

using Newtonsoft.Json;

using NHibernate;
using NHibernate.Driver;
using NHibernate.Type;

using Npgsql;

namespace Zalmevan.ProductCore.Essentials.Mgmt.AuditHandler
{
    /// <summary>
    /// All members are static, so the workbook, the mapping table and objectdetail are shared by
    /// every caller in the process.
    /// </summary>
    public class AuditParser
    {
        public static string fileName = Plugin.Office365.configDirectory + "/management/RevertAuditEvent.xls";
        private static NPOI.HSSF.UserModel.HSSFWorkbook excelWorkBook;
        private static ExcelUtil excelUtil;
        static string sheetname;
        public static Dictionary<string, object> objectdetail = new Dictionary<string, object>();
        /// <summary>
        /// Maps an audit property name to the lowercase "type:property" targets it can fill.
        /// ParseGeneral matches toGet entries against these lists, and AuditParseHandler lowercases
        /// the toGet names so that the match can succeed.
        /// </summary>
        private static Dictionary<string, string[]> globalreftoName = new Dictionary<string, string[]>()
        {
            {"MicrosoftOnlineServicesID", "O365.User:Upn,O365.Mailbox:UserPrincipalName".ToLower().Split(',')},
            {"WindowsLiveID", "O365.User:Upn,O365.Mailbox:UserPrincipalName".ToLower().Split(',')},
            {"User", "O365.User:Upn,O365.Mailbox:UserPrincipalName".ToLower().Split(',')},
            {"Trustee", "O365.User:Upn,O365.Mailbox:UserPrincipalName".ToLower().Split(',')},
            {"Name", "O365.SpoSite:Title".ToLower().Split(',')},
            {"Role.ObjectID", "O365.Role:Id".ToLower().Split(',')},
            {"Role.DisplayName", "O365.Role:Name".ToLower().Split(',')},
            {"SiteAdmin", "O365.SpoSite:SiteAdmins".ToLower().Split(',')}
        };

        /// <summary>
        /// Expects the workbook to contain a sheet named GlobalIdentifier; each of its rows goes
        /// through PrepareMetaContent.
        /// </summary>
        public static void Initialize()
        {
            excelUtil = new ExcelUtil(fileName);
            excelWorkBook = excelUtil.getExcelWorkBook();
            var sheet = excelWorkBook.GetSheet("GlobalIdentifier");
            excelUtil.ReadSheet(sheet.SheetName, PrepareMetaContent);
        }

        /// <summary>
        /// Column 0 gives the audit property name and column 1 gives its targets separated by
        /// semicolons. A row whose first two cells can't be read as strings is logged and makes the
        /// method return false.
        /// </summary>
        private static bool PrepareMetaContent(NPOI.SS.UserModel.IRow row)
        {
            try
            {
                sheetname = row.GetCell(0).StringCellValue;
                var oldvalue = row.GetCell(1).StringCellValue.Trim().ToLower();
                // Existing keys are kept, so the built-in entries above take precedence over sheet
                // rows with the same name.
                if (globalreftoName.NotContainsKey(sheetname)) globalreftoName.Add(sheetname, oldvalue.Split(';'));
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex, row.ToJsonString(), true);
                return false;
            }
        }
        /// <summary>
        /// Passes the static objectdetail along with the attribute and model names, so the lookup
        /// sees whatever callers have put into objectdetail at that moment.
        /// </summary>
        public static object GetOldvaluefromDB(string attributeName, string persistentModel)
        {       
            GetDataFromChangeManagement managementDataFetch=new GetDataFromChangeManagement(objectdetail,attributeName,persistentModel);
            var resulttype = managementDataFetch.DB();
            return resulttype;
        }

        /// <summary>
        /// Mapped property names are stored under the first matching toget name; any other property
        /// is stored under its attribute id for the report. An entry that throws is skipped without
        /// logging.
        /// </summary>
        public static Dictionary<string, object> ParseGeneral(List<Dictionary<string, object>> data, string[] propertyValue, string[] toget, int reportId, string persistentModel)
        {
            
            var loaddata = LoadData(data, propertyValue);
            var dataa = new Dictionary<string, object>();

            foreach (var result in loaddata)
            {
                try
                {
                    if (globalreftoName.Keys.Contains(result.Key))
                    {
                        foreach (var val in toget)
                        {
                            // Only the first toget value found in the mapping list is used. For
                            // example, "User" with toget ["o365.user:upn"] stores the value under
                            // "o365.user:upn".
                            if (globalreftoName[result.Key].Contains(val) && loaddata.ContainsKey(result.Key))
                            {
                                dataa.Add(val, loaddata[result.Key]);
                                break;
                            }
                        }
                    }
                    else
                    {
                        var colName = result.Key;
                        dynamic value = result.Value;
                        // Unmapped values are expected to be JSON string arrays, and only their
                        // first element is kept, so "[\"Sales\"]" becomes "Sales".
                        value = JsonConvert.DeserializeObject<List<string>>(value)[0];
                        // Lowercases the first character and removes spaces from the name, so
                        // "Display Name" is looked up as "displayName". An id of 0 means the
                        // attribute is unknown and the value is dropped.
                        int attributeId = AttributesCache.GetAttributeId(char.ToLower(colName[0]) + colName.Substring(1).Replace(" ", ""), reportId);
                        if (attributeId != 0) dataa.Add(attributeId.ToString(), value);
                    }
                }
                catch (Exception ex)
                {
                }
            }

            return dataa;
        }

        /// <summary>
        /// Returns the key of the second loaded entry under toGet[0], or an empty dictionary when
        /// there are fewer than two entries.
        /// </summary>
        public static Dictionary<string, object> ParseMemberObjectId(List<Dictionary<string, object>> data, string[] propertyValue, string[] toGet, int reportId, string persistentModel)
        {
            var loaddata = LoadData(data, propertyValue);
            var datas = new Dictionary<string, object>();
            int i = 1;
            foreach (var result in loaddata)
            {
                if (i == 2)
                {
                    datas.Add(toGet[0], result.Key);
                }
                i++;
            }
            return datas;
        }

        /// <summary>
        /// Copies row[propertyValue[i]] to toGet[i] directly, without LoadData. toGet needs at
        /// least as many entries as propertyValue. Each key can be added only once, so with a
        /// second row Add throws and AuditParseHandler logs the failure.
        /// </summary>
        public static Dictionary<string, object> ParseMemberForTeams(List<Dictionary<string, object>> data, string[] propertyValue, string[] toGet, int reportId, string persistentModel)
        {
            var loaddata = new Dictionary<string, object>();
            foreach (var d in data)
            {
                for (int i = 0; i < propertyValue.Length; i++)
                {
                    loaddata.Add(toGet[i], d[propertyValue[i]]);
                }
            }
            return loaddata;
        }
        /// <summary>
        /// Nests the whole flattened name/value dictionary under the single key toGet[0].
        /// </summary>
        public static Dictionary<string, object> ParseOutlookApp(List<Dictionary<string, object>> data, string[] propertyValue, string[] toGet, int reportId, string persistentModel)
        {
            var datas = new Dictionary<string, object>();
            var user = LoadData(data, propertyValue);
            datas.Add(toGet[0], user);
            return datas;
        }

        /// <summary>
        /// Flattens the rows like LoadData does, but rows that lack propertyValue[1] and have a
        /// "Value" field use their Name/Value pair instead. Only the AssignedLicense branch writes
        /// to the result; with null data or no AssignedLicense the result is empty.
        /// </summary>
        public static Dictionary<string, object> ParseForLicense(List<Dictionary<string, object>> data, string[] propertyValue, string[] toget, int reportId, string persistentModel)
        {
            var datas = new Dictionary<string, object>();
            var licenseCore = new Dictionary<string, object>();
            if (data != null)
            {
                foreach (var d in data)
                {
                    if (d.ContainsKey(propertyValue[1])) datas.Add(d[propertyValue[0]].ToString(), d[propertyValue[1]]);
                    else if (d.ContainsKey("Value")) datas.Add(d["Name"].ToString(), d["Value"]);
                }
                //for adding license
                if (datas.ContainsKey("additionalDetails"))
                {
                    // additionalDetails holds JSON whose targetUpdatedProperties list is merged
                    // into the flattened pairs. An AssignedLicense found there is handled below
                    // like a top-level one.
                    string licensevalue = datas["additionalDetails"].ToString();
                    var licensedetail = JsonConvert.DeserializeObject<Dictionary<string, object>>(licensevalue);
                    if (licensedetail.ContainsKey("targetUpdatedProperties"))
                    {
                        var data1 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(licensedetail["targetUpdatedProperties"].ToString());
                        foreach (var dd in data1)
                        {
                            datas.Add(dd[propertyValue[0]].ToString(), dd[propertyValue[1]]);
                        }
                    }
                }
                //for removing license.
                if (datas.ContainsKey("AssignedLicense"))
                {
                    dynamic license = JsonConvert.DeserializeObject<List<string>>((datas["AssignedLicense"].ToString()).Trim());
                    dynamic licenses = new List<dynamic>();
                    foreach (var i in license)
                    {
                        string str = i;
                        Dictionary<string, object> licenseData = new Dictionary<string, object>();
                        // Each license string is a bracketed, comma-separated list of key=value
                        // pairs. For example, "[SkuName=X, SkuId=g]" yields keys "skuname" and
                        // "skuid". A pair without "=" is ignored, and a missing skuid throws.
                        string[] values = str.Replace("\"", "").Replace("[", "").Replace("]", "").Split(',');

                        foreach (var values1 in values)
                        {
                            string[] key = values1.Trim().Split('=');
                            if (key.Length > 1) licenseData.Add(key[0].ToLower(), key[1]);
                        }
                        // Each SkuId is set on a new object from
                        // RevertAuditEvent.GetAssignedObject, and the list is stored under
                        // toget[0].
                        dynamic result = RevertAuditEvent.GetAssignedObject();
                        result.SkuId = Guid.Parse(licenseData["skuid"].ToString());
                        licenses.Add(result);
                    }
                    licenseCore.Add(toget[0], licenses);
                }
            }
            return licenseCore;
        }
        /// <summary>
        /// Compares the SKU ids from the propertyValue[1] column with those from NewValue. Every
        /// row must have Name and NewValue, and toget needs two entries.
        /// </summary>
        public static Dictionary<string, object> ParseGroupLicense(List<Dictionary<string, object>> data, string[] propertyValue, string[] toget, int reportId, string persistentModel)
        {
            var datas = new Dictionary<string, object>();
            var revertData = new Dictionary<string, object>();
            var licenseCore = new Dictionary<string, object>();
            var licenseRevertCurrent = new List<string>();
            var licenseRevertNew = new List<string>();
            var assignedLicense = new List<dynamic>();
            var notassignedLicenses = new List<Guid>();
            if (data != null)
            {
                foreach (var d in data)
                {
                    datas.Add(d[propertyValue[0]].ToString(), d[propertyValue[1]]);
                    revertData.Add(d["Name"].ToString(), d["NewValue"]);
                }
                //Added OR Removed License
                //to extract Old Value of License if Removed
                if (datas.ContainsKey("GroupLicenseAssignment")) licenseRevertCurrent = ExtractLicenseForGroup(JsonConvert.DeserializeObject<List<string>>((datas["GroupLicenseAssignment"].ToString()).Trim()));
                //to extract newValue of license if added.if available
                if (revertData.ContainsKey("GroupLicenseAssignment")) licenseRevertNew = ExtractLicenseForGroup(JsonConvert.DeserializeObject<List<string>>((revertData["GroupLicenseAssignment"].ToString()).Trim()));
                //for adding license
                foreach (var item in licenseRevertNew)
                    if (!licenseRevertCurrent.Contains(item))
                    {
                        // Ids that appear only in the NewValue set go to the plain Guid list
                        // stored under toget[1]. For example, with current {A,B} and new {B,C}, C
                        // is listed here.
                        notassignedLicenses.Add(Guid.Parse(item));
                    }
                //for removing license group
                foreach (var item in licenseRevertCurrent)
                    if (!licenseRevertNew.Contains(item))
                    {
                        // Ids that appear only in the current set become assigned-license objects
                        // stored under toget[0]; in the example, A.
                        dynamic result = RevertAuditEvent.GetAssignedObject();
                        result.SkuId = Guid.Parse(item);
                        assignedLicense.Add(result);
                    }
                licenseCore.Add(toget[0], assignedLicense);
                licenseCore.Add(toget[1], notassignedLicenses);
            }
            return licenseCore;
        }
        /// <summary>
        /// Parses strings the same way as the AssignedLicense branch of ParseForLicense and returns
        /// the skuid text of each one in input order. A string without a skuid throws
        /// KeyNotFoundException.
        /// </summary>
        public static List<string> ExtractLicenseForGroup(List<string> license)
        {
            List<string> licenses = new List<string>();
            foreach (var licensedatas in license)
            {
                Dictionary<string, object> licenseData = new Dictionary<string, object>();
                string[] values = licensedatas.Replace("\"", "").Replace("[", "").Replace("]", "").Split(',');
                foreach (var values1 in values)
                {
                    string[] key = values1.Trim().Split('=');
                    if (key.Length > 1) licenseData.Add(key[0].ToLower(), key[1]);
                }
                licenses.Add(licenseData["skuid"].ToString());
            }
            return licenses;
        }
        /// <summary>
        /// Ignores the audit rows and always returns the Manager value read through
        /// GetOldvaluefromDB under "o365.user:upn".
        /// </summary>
        public static Dictionary<string, object> ParseManager(List<Dictionary<string, object>> data, string[] propertyValue, string[] toGet, int reportId, string persistentModel)
        {
            var data1 = GetOldvaluefromDB("Manager", persistentModel);
            var Values = new Dictionary<string, object>
                {{"o365.user:upn", data1}};
            return Values;
        }
        /// <summary>
        /// Only uses audit property names that match a member of the persistent model type. Values
        /// are read through GetOldvaluefromDB rather than taken from the audit rows.
        /// </summary>
        public static Dictionary<string, object> ParseForMailbox(List<Dictionary<string, object>> data, string[] propertyValue, string[] toGet, int reportId, string persistentModel)
        {
            var licenseCore = new Dictionary<string, object>();
            var loaddata = LoadData(data, propertyValue);
            var type = ReportConfigCache.GetPersistentModelType(persistentModel);
            foreach (var result in loaddata)
            {
                // Looks at public and non-public, instance and static members, so a private field
                // with that name also counts as a match.
                var member = type.GetMember(result.Key, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (member.Length > 0)
                {
                    var value = GetOldvaluefromDB(result.Key, persistentModel);
                    var colName = result.Key;
                    // Unlike ParseGeneral, the raw property name is used to look up the attribute
                    // id, with no case change or space removal.
                    int attributeId = AttributesCache.GetAttributeId(colName, reportId);
                    if (attributeId != 0) licenseCore.Add(attributeId.ToString(), value);
                }
            }
            return licenseCore;
        }
        /// <summary>
        /// Each row gives one pair: the value of field propertyValue[0] as key and the value of
        /// field propertyValue[1] as value. A repeated key or a missing field throws.
        /// </summary>
        public static Dictionary<string, object> LoadData(List<Dictionary<string, object>> data, string[] propertyValue)
        {
            var datas = new Dictionary<string, object>();
            foreach (var d in data)
            {
                datas.Add(d[propertyValue[0]].ToString(), d[propertyValue[1]]);
            }
            return datas;
        }

        /// <summary>
        /// parseInfo nests source name, then output name, then parser method name mapped to its
        /// property list. An output with no parser entries copies indObjects[source] unchanged
        /// under the lowercased output name.
        /// </summary>
        public static Dictionary<string, object> AuditParseHandler(Dictionary<string, object> indObjects, Dictionary<string, Dictionary<string, Dictionary<string, object>>> parseInfo, int revertReportId, string persistentModel)
        {
            var result = new Dictionary<string, object>();
            foreach (var sournename in parseInfo)
            {
                var source = sournename.Key;
                foreach (var valuenames in sournename.Value)
                {
                    var valuename = valuenames.Key.ToLower();
                    if (valuenames.Value.Count == 0)
                    {
                        result.Add(valuename, indObjects[source]);
                        continue;
                    }
                    foreach (var metadatanames in valuenames.Value)
                    {
                        try
                        {
                            // The method name must match a public static method of this class with
                            // the shared five-parameter signature, or Invoke fails inside the try.
                            var revertreader = typeof(AuditParser).GetMethod(metadatanames.Key, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                            // Property lists and output names are separated by semicolons. For
                            // example, "Name;OldValue" becomes propertyValue ["Name", "OldValue"].
                            object[] parameter = { JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(indObjects[source].ToString()), metadatanames.Value.ToString().Split(';'), valuename.Split(';'), revertReportId, persistentModel };
                            result.Add((Dictionary<string, object>)revertreader.Invoke(null, parameter));
                        }
                        catch (Exception ex)
                        {
                            // A failing parser is logged and skipped, so the other parsers for the
                            // same source still run.
                            Log.Exception(ex);
                        }
                    }
                }
            }
            return result;
        }
    }
}
