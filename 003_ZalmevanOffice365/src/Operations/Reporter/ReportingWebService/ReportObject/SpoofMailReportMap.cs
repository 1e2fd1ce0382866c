/*
 * Maps the SpoofMailReport class to a table with NHibernate. Its key is wider than in the other
 * report maps. Six properties, TenantId, Date, SpoofedSender, TrueSender, SpoofType and Action,
 * together identify one row, and the rest are plain columns.
 */
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject;

namespace Zalmevan.Office365.Operations.Reporter.ReportingWebService.ReportObject
{
    public class SpoofMailReportMap : ClassMapping<SpoofMailReport>
    {
        public SpoofMailReportMap()
        {
            Table(BaseReportObject.tablePrefix + StringUtil.CamelCaseToUnderscroreCase(typeof(SpoofMailReport).Name));
            // Two reports for the same tenant and day are separate rows when any of the four
            // sender, type or action fields differ.
            ComposedId(map =>
            {
                map.Property(x => x.TenantId);
                map.Property(x => x.Date);
                map.Property(x => x.SpoofedSender);
                map.Property(x => x.TrueSender);
                map.Property(x => x.SpoofType);
                map.Property(x => x.Action);
            });
            // These columns sit outside the key, so updating them does not change which row an
            // object maps to.
            Property(x => x.SenderIp);
            Property(x => x.SendingInfrastructure);
            Property(x => x.Source);
            Property(x => x.MessageCount);                 
            Property(x => x.Organization);
            Property(x => x.Domain);
            Property(x => x.EventType);
            Property(x => x.Direction);
            Property(x => x.AdminOverride);
            Property(x => x.CompAuthResult);
            Property(x => x.CompAuthReason);
            Property(x => x.SpfAuthStatus);
            Property(x => x.DkimAuthStatus);
            Property(x => x.DmarcAuthStatus);
            Property(x => x.T_Reason); 
        }
    }
}
