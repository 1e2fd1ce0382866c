using System.Collections.Generic;
using Zalmevan.ProductCore.Authentication;
using Zalmevan.ProductCore.Essentials.Configurations.Attributes;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;
using Zalmevan.ProductCore.Persistence;

namespace Zalmevan.Tests.Reporting
{
    /// <summary>
    /// One report over the admin audit rows (AccountAudit). The product reads its report definitions and their
    /// columns from spreadsheets this source doesn't hold; here the columns are rows of the product's attribute
    /// table, loaded as the product loads stored attributes, and the definition is put into the report cache as
    /// the spreadsheet loader puts it.
    /// </summary>
    public static class AdminAuditReport
    {
        public const int ReportId = 880101;
        public const int WhatTime = 880101, ActionName = 880102, TargetName = 880103;
        public static readonly string Model = typeof(AccountAudit).FullName;
        private static readonly object Lock = new object();

        public static void Define()
        {
            lock (Lock)
                using (DelegationContext.App)
                {
                    if (AttributesCache.GetAttributeInfo(Model, "targetName") == null)
                    {
                        if (DBService.FetchDatabaseItems<Attributes>(NHibernate.Criterion.Restrictions.Eq("attributeId", WhatTime)) is var stored && !System.Linq.Enumerable.Any(stored))
                        {
                            DBService.Insert(new Attributes { attributeId = WhatTime, persistentModel = Model, attributeName = "whatTime", dataType = "datetime", dataTransformationTypeString = "Default", showOrder = 1 });
                            DBService.Insert(new Attributes { attributeId = ActionName, persistentModel = Model, attributeName = "actionName", dataType = "string", dataTransformationTypeString = "Default", showOrder = 2 });
                            DBService.Insert(new Attributes { attributeId = TargetName, persistentModel = Model, attributeName = "targetName", dataType = "string", dataTransformationTypeString = "Default", showOrder = 3 });
                        }
                        AttributesCache.Load(typeof(AccountAudit), Model);
                        AttributesCache.LoadAttributeFromDb(Model, typeof(AccountAudit));
                    }
                    ReportConfigCache.Put(new ReportConfig
                    {
                        reportId = ReportId, reportName = "Admin actions", packName = "Free", persistentModel = Model,
                        intelligentFilterColumnName = "whatTime", sortBy = new Dictionary<string, int> { { "whatTime", 1 } }
                    });
                }
        }
    }
}
