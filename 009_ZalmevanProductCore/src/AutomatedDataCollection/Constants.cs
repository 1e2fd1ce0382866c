/*
 * Holds shared settings for generated data collection code. These are the using header placed
 * before generated sources, file paths under the product's install and backup folders, and a few
 * limits and names. GetUsingHeaderString builds the header from fixed namespaces plus the
 * namespaces of two custom NHibernate user types, read from those types at runtime.
 */
#nullable enable
using Zalmevan.Common.Utils;
using Zalmevan.Configurations;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using System;
using System.Text;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    public class Constants
    {
        private static readonly string UsingHeader = "using System; using NHibernate.Mapping.ByCode.Conformist; using NHibernate.Mapping.ByCode; ";


        public static string GetUsingHeaderString()
        {
            StringBuilder headerUsingBuilder = new StringBuilder(UsingHeader);
            // Namespaces come from these types at runtime, so the generated imports follow
            // wherever the types live. The header then ends with a fixed Office365 using.
            Type[] types = new Type[] { typeof(JsonCustomNhibernateType.JsonType<>), typeof(Essentials.CustomUserTypes.BitArrayCustomUserType.BitArrayUserType) };
            foreach (Type type in types)
            {
                headerUsingBuilder.Append("using ");
                headerUsingBuilder.Append(type.Namespace);
                headerUsingBuilder.Append("; ");
            }
            headerUsingBuilder.Append("using Zalmevan.Office365;");
            var usingStatements = headerUsingBuilder.ToString();
            return usingStatements;
        }

        public static string PuRuleCacheBackupPath = ProductFolder.backupRoot + @"\PuRule";
        /// <summary>
        /// All generated files live under the exports folder of the install root. Static
        /// initializers run in text order, so the paths below can build on this one.
        /// </summary>
        public static string ADC_GeneratedFolderPath = $@"{ProductFolder.installedRoot}\exports"; 
        public static string SourcePath = $@"{ADC_GeneratedFolderPath}\allclasses.txt";
        public static string DllFilePath = $@"{ADC_GeneratedFolderPath}\DynamicClasses.dll";
        public static string TmpDllFilePAth = $@"{ADC_GeneratedFolderPath}\DynamicClassesTmpVersion.dll";
        public static string LogFilePath = $@"{ADC_GeneratedFolderPath}\log.txt";

        public static bool LogSourceCreatedByADC = false;
        public static string DynamicClassesNamespace = "DynamicallyCreatedClasses";

        public static int MaxAllowedDataSources = 3;
        public static int MaxSampleRecordRows = 10;


        public static string UserDetails = "Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject.UserMFADetailedView";

        /// <summary>
        /// Holds its own name, "triggerId", through nameof.
        /// </summary>
        public static string triggerId = nameof(triggerId);
    }
}
