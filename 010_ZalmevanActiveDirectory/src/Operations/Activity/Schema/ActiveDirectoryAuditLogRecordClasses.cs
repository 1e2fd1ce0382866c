/*
 * Builds a lookup from record type name to the category id and runtime type given by the record
 * type workbook. The static constructor walks every cached workload list and resolves each
 * ClassName within this assembly and namespace. ActiveDirectoryAuditLogRecordTypeCache.Initialize
 * must therefore run before this class is first touched.
 */
using Zalmevan.Common.Utils;
using System.Reflection;


namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class ActiveDirectoryAuditLogRecordClasses
    {
        public class ActiveDirectoryAuditLogRecordClassInfo
        {
            public string name;
            public int id;
            public Type classType;
        }

        public static Dictionary<string, ActiveDirectoryAuditLogRecordClassInfo> Items = new Dictionary<string, ActiveDirectoryAuditLogRecordClassInfo>();

        static ActiveDirectoryAuditLogRecordClasses()
        {
            var executingAssembly = typeof(ActiveDirectoryAuditLogRecordClasses).Assembly;

            var executingNamespace = typeof(ActiveDirectoryAuditLogRecordClasses).Namespace;

            foreach (var workloadName in ActiveDirectoryAuditLogRecordTypeCache.recordTypeByWorkload.Keys)
            {
                foreach (var data in ActiveDirectoryAuditLogRecordTypeCache.recordTypeByWorkload[workloadName])
                {
                    ActiveDirectoryAuditLogRecordClassInfo classInfo = new ActiveDirectoryAuditLogRecordClassInfo();

                    classInfo.name = data.RecordTypeName;

                    classInfo.id = data.TaskCategoryID;

                    try
                    {
                        // A name with no matching type makes GetType return null rather than
                        // throw, so classType can be null without anything being logged.
                        classInfo.classType = executingAssembly.GetType(executingNamespace + "." + data.ClassName);
                    }
                    catch (Exception)
                    {
                        Log.Error("Unable to load type info for '" + classInfo.name + "'");
                        classInfo.classType = null;
                    }

                    // The indexer lets a name repeated across sheets overwrite the earlier entry
                    // instead of throwing.
                    Items[classInfo.name] = classInfo;

                }

            }

        }
    }
}
