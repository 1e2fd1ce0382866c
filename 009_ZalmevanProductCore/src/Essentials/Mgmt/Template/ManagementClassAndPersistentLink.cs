/*
 * Loads rows from the "TemplateInfo" sheet of an Excel file into a static lookup keyed by the
 * trimmed, lower-cased persistent model name. Load passes each row to AddInfo inside a callback
 * that returns true on success, or logs the row as JSON and returns false when AddInfo throws. Get
 * normalizes its argument the same way and returns null when nothing matches.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.ExcelToTable;

using System;
using System.Collections.Generic;
namespace Zalmevan.ProductCore.Essentials.Mgmt.Template
{
    public class ManagementClassAndPersistentLink
    {
        public string persistentmodel { get; set; }

        public string managementClassname { get; set; }

        public static void Load(string path)
        {
            ExcelLoader.LoadExcelSheet1<ManagementClassAndPersistentLink>(path, "TemplateInfo", (classPersistentInfo) =>
            {
                try
                {
                    ManagementClassAndPersistentLinkCache.AddInfo(classPersistentInfo);
                    return true;
                }
                catch (Exception e)
                {
                    Log.Exception(e, $"{classPersistentInfo?.ToJsonString()}");
                    return false;
                }
            });
        }
    }

    public class ManagementClassAndPersistentLinkCache
    {
        public static Dictionary<string, ManagementClassAndPersistentLink> ManagementClassNameByPersistent = new Dictionary<string, ManagementClassAndPersistentLink>();

        public static void AddInfo(ManagementClassAndPersistentLink templateInfo)
        {
            // Dictionary.Add throws on a duplicate key, so rows " Foo" and "foo" collide and the
            // second is logged and rejected by Load's callback.
            ManagementClassNameByPersistent.Add(templateInfo.persistentmodel.Trim().ToLower(), templateInfo);
        }

        public static ManagementClassAndPersistentLink Get(string persistentmodel)
        {
            if (ManagementClassNameByPersistent.ContainsKey(persistentmodel.Trim().ToLower()))
                return ManagementClassNameByPersistent[persistentmodel.Trim().ToLower()];
            else
                return null;

        }
    }
}
