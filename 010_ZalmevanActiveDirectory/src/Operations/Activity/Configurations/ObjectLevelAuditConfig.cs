/*
 * Reads six sheets of objectLevelAuditConfig.xls and turns each row into an
 * ActiveDirectoryAuditRule. The rules are grouped in a static dictionary under the name of the
 * sheet they came from. Load calls the loader once per sheet, passing a callback that runs Prepare
 * with that sheet's name, and Prepare adds the built rule to the matching list. The lists are only
 * ever added to, so every Load call appends further rules to the same six lists.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.AppEnvironment.Plugins;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.ExcelToTable;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Configurations
{
    public class ObjectLevelAuditConfig
    {
        /// <summary>
        /// Keys must match the sheet names passed to Prepare. Any other name throws
        /// KeyNotFoundException inside Prepare, which logs it and returns false.
        /// </summary>
        public static Dictionary<string, List<ActiveDirectoryAuditRule>> objectLevelAuditConfigurations =
        new Dictionary<string, List<ActiveDirectoryAuditRule>>
        {
            { "DomainObject", new List<ActiveDirectoryAuditRule>() },
            { "PasswordSettingsContainer", new List<ActiveDirectoryAuditRule>() },
            { "ConfigurationObject", new List<ActiveDirectoryAuditRule>() },
            { "SchemaObject", new List<ActiveDirectoryAuditRule>() },
            { "DomainDNSZone", new List<ActiveDirectoryAuditRule>() },
            { "ForestDNSZone", new List<ActiveDirectoryAuditRule>() }
        };
        public string identity {  get; set; }
        public int activedirectoryRights { get; set; }
        public int auditFlags { get; set; }
        public string objectType { get; set; }
        public int inheritanceType { get; set; }
        public string inheritedObjectType { get; set; }
        private static string fileLocation = Plugin.ActiveDirectory.configDirectory + "\\objectLevelAuditConfig.xls";
        /// <summary>
        /// identity must be a SID string in S-1-... form, and the int columns are cast straight to
        /// their enums. For example, auditFlags 3 gives Success and Failure, and
        /// activedirectoryRights 16 gives ReadProperty. An invalid SID or GUID throws; the
        /// exception is logged, false is returned and the row adds no rule.
        /// </summary>
        private bool Prepare(string sheetName)
        {
            try
            {
                // Without objectType, the rule targets no specific object type. Once objectType is
                // set, inheritedObjectType must also be a valid GUID, since both are parsed.
                if (objectType == null)
                {
                    objectLevelAuditConfigurations[sheetName].Add(
                    new ActiveDirectoryAuditRule(new SecurityIdentifier(identity),
                    (ActiveDirectoryRights)activedirectoryRights,
                    (AuditFlags)auditFlags,
                    (ActiveDirectorySecurityInheritance)inheritanceType
                    ));
                }
                else
                {
                    objectLevelAuditConfigurations[sheetName].Add(
                    new ActiveDirectoryAuditRule(new SecurityIdentifier(identity),
                    (ActiveDirectoryRights)activedirectoryRights,
                    (AuditFlags)auditFlags,
                    Guid.Parse(objectType),
                    (ActiveDirectorySecurityInheritance)inheritanceType,
                    Guid.Parse(inheritedObjectType)
                    ));
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }
        public static void Load()
        {
            try
            {
                // All six loads share one try block, so an exception that escapes one load skips
                // the sheets after it and the log line below.
                ExcelLoader.LoadExcelSheet1<ObjectLevelAuditConfig>(fileLocation, "DomainObject",
                advancedAuditPolicy => advancedAuditPolicy.Prepare("DomainObject")
                );
                ExcelLoader.LoadExcelSheet1<ObjectLevelAuditConfig>(fileLocation, "PasswordSettingsContainer",
                advancedAuditPolicy => advancedAuditPolicy.Prepare("PasswordSettingsContainer")
                );
                ExcelLoader.LoadExcelSheet1<ObjectLevelAuditConfig>(fileLocation, "ConfigurationObject",
                advancedAuditPolicy => advancedAuditPolicy.Prepare("ConfigurationObject")
                );
                ExcelLoader.LoadExcelSheet1<ObjectLevelAuditConfig>(fileLocation, "SchemaObject",
                advancedAuditPolicy => advancedAuditPolicy.Prepare("SchemaObject")
                );
                ExcelLoader.LoadExcelSheet1<ObjectLevelAuditConfig>(fileLocation, "DomainDNSZone",
                advancedAuditPolicy => advancedAuditPolicy.Prepare("DomainDNSZone")
                );
                ExcelLoader.LoadExcelSheet1<ObjectLevelAuditConfig>(fileLocation, "ForestDNSZone",
                advancedAuditPolicy => advancedAuditPolicy.Prepare("ForestDNSZone")
                );
                Log.Info($"Object level audit configurations: {objectLevelAuditConfigurations.ToJsonString()}");
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }
    }
}
