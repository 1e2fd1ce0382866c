/*
 * Mutable holder for one table-and-column index candidate that both IndexCreationSuggestion export
 * methods read; its lists start empty rather than null, and its counters start at zero.
 */
using Quartz;
using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
using NHibernate;
using NHibernate.Criterion;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using CsvHelper;
using Zalmevan.ProductCore.Essentials.Reporting.Configuration;

namespace Zalmevan.ProductCore.NewDBperformance
{
    public class PersitentUsageInReportDetails
    {
        public string persistentTableName;
        public string columntoIndex;
        public List<string> reportsName = new();
        /// <summary>
        /// Entries are read as id:type:score and are matched by index to reportsName.
        /// </summary>
        public List<string> reportIds = new();
        public string queryToCreateIndex;
        public int reportsaffectedByJoin = 0;
        public float totalSoreBoostByindex = 0;

    }
}
