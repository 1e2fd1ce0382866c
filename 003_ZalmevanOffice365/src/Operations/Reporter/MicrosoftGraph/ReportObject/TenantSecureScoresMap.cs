/*
 * Maps the tenant-level Secure Score record to its table, one row per tenant and report date, with
 * overall, per-category, average and comparative scores as columns. Each tenant's control list
 * stays in the single serialized column t_controlScores.
 * TenantSecureScoresControlScores.UpdateControlScores reads that column and expands it into
 * separate per-control rows that add the control name to the key.
 */
using NHibernate.Mapping.ByCode.Conformist;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using Zalmevan.Common.Utils;
using System.Text.Json;
using Zalmevan.Common.Extensions;
using Zalmevan.ProductCore.Persistence;
using NHibernate;



namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    public class TenantSecureScoresMap : ClassMapping<TenantSecureScores>
    {
        /// <summary>
        /// Same naming rule as the control table: the shared report prefix plus the class name
        /// converted from camel case, so both tables carry the same prefix.
        /// </summary>
        public static string tableName = UsageReport.tablePrefix + Zalmevan.Common.Utils.StringUtil.CamelCaseToUnderscroreCase(typeof(TenantSecureScores).Name);
        public TenantSecureScoresMap()
        {
            base.Table(tableName);
            
                // The key is tenantId and reportDate only, so a second record for the same tenant
                // and date targets the same row; control rows add referenceId to these same two
                // values.
                base.ComposedId(map =>
                {
                    map.Property(x => x.tenantId);
                    map.Property(x => x.reportDate);
                   
                }
                );
            Property(x => x.licensedUserCount);
            Property(x => x.activeUserCount);
            Property(x => x.secureScore);
            Property(x => x.maxSecureScore);
            Property(x => x.identityScore);
            Property(x => x.accountScore);
            Property(x => x.dataScore);
            Property(x => x.deviceScore);
            Property(x => x.appsScore);
            // Text columns with the t_ prefix hold serialized data, t_controlScores being the JSON
            // control list. These three get length 4001, while t_vendorInformation and
            // t_averageComparativeScores below use the default length.
            Property(x => x.t_enabledServices,mapping=>mapping.Length(4001));
            Property(x => x.t_controlScores, mapping => mapping.Length(4001));
            Property(x => x.averageSecureScore);
            Property(x => x.averageMaxSecureScore);
            Property(x => x.averageIdentityScore);
            Property(x => x.averageDataScore);
            Property(x => x.averageDeviceScore);
            Property(x => x.averageAppsScore);
            Property(x => x.t_averageScores,mapping=>mapping.Length(4001));
            // id and azureTenantId are ordinary columns, not part of the key.
            Property(x => x.id);
            Property(x => x.azureTenantId);
            Property(x => x.currentScore);
            Property(x => x.maxScore);
            Property(x => x.t_vendorInformation);
            Property(x => x.t_averageComparativeScores);
            // Comparative scores come in three groups, all tenants, a seat-size range with its
            // lower and upper bounds, and industry type, each with per-category scores and maxima.
            Property(x => x.allTenantsAverageScore);
            Property(x => x.allTenantsDeviceScore);
            Property(x => x.allTenantsDataScore);
            Property(x => x.allTenantsInfrastructureScoreMax);
            Property(x => x.allTenantsIdentityScore);
            Property(x => x.allTenantsIdentityScoreMax);
            Property(x => x.allTenantsInfrastructureScore);
            Property(x => x.allTenantsDataScoreMax);
            Property(x => x.allTenantsDeviceScoreMax);
            Property(x => x.allTenantsAppsScoreMax);
            Property(x => x.allTenantsAppsScore);
            Property(x => x.totalSeatsAverageScore);
            Property(x => x.totalSeatsDeviceScore);
            Property(x => x.totalSeatsDeviceScoreMax);
            Property(x => x.totalSeatsDataScore);
            Property(x => x.totalSeatsDataScoreMax);
            Property(x => x.totalSeatsIdentityScore);
            Property(x => x.totalSeatsIdentityScoreMax);
            Property(x => x.totalSeatsInfrastructureScore);
            Property(x => x.totalSeatsInfrastructureScoreMax);
            Property(x => x.totalSeatsSeatSizeRangeUpperValue);
            Property(x => x.totalSeatsAppsScore);
            Property(x => x.totalSeatsAppsScoreMax);
            Property(x => x.totalSeatsSeatSizeRangeLowerValue);
            Property(x => x.industryTypesAverageScore);
            Property(x => x.industryTypesDeviceScore);
            Property(x => x.industryTypesDataScore);
            Property(x => x.industryTypesInfrastructureScoreMax);
            Property(x => x.industryTypesIdentityScore);
            Property(x => x.industryTypesIdentityScoreMax);
            Property(x => x.industryTypesInfrastructureScore);
            Property(x => x.industryTypesDataScoreMax);
            Property(x => x.industryTypesDeviceScoreMax);
            Property(x => x.industryTypesAppScoreMax);
            Property(x => x.industryTypesAppScore);
        }
    }

}
