/*
 * Maps CsPSTNConferenceTime onto its report table for NHibernate, storing the row ID, tenant
 * details and dial-in and dial-out minutes as ordinary columns.
 */
using Zalmevan.Common.Utils;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.SqlCommand;
using System;
using System.ComponentModel.DataAnnotations;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class CsPSTNConferenceTimeMap : ClassMapping<CsPSTNConferenceTime>
    {
        /// <summary>
        /// Computed once when the type is initialized: the shared tablePrefix followed by the class
        /// name as converted by StringUtil.CamelCaseToUnderscroreCase.
        /// </summary>
        public static String tableName = BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(CsPSTNConferenceTime).Name);
        public CsPSTNConferenceTimeMap()
        {
            this.Table(tableName);
            // TenantId and Date together form the row key, so ID is only a plain column and takes
            // no part in identity.
            this.ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
            });
            this.Property(x => x.ID);
            this.Property(x => x.TenantGuid);
            this.Property(x => x.TenantName);
            this.Property(x => x.PSTNConferenceDialInMinutes);
            this.Property(x => x.PSTNConferenceDialOutMinutes);
        }
    }
}
