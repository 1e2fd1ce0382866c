/*
 * Holds a tenant's secure-score snapshot as read from JSON and derives flat, storable fields from
 * it. PreTransform runs at most once per instance, guarded by isTransformed. It sets both report
 * dates to the calendar date of createdDateTime and serializes the list fields into their t_ JSON
 * strings. Transform first calls PreTransform, then copies the averageComparativeScores entries
 * into the allTenants, totalSeats and industryTypes fields according to each entry's basis. After
 * that it replaces the four category scores with sums from
 * TenantSecureScoresControlScores.UpdateControlScores, sets the maximum from
 * SecureScoreControlProfiles.GetMaxScoreSum, and adds the four categories into secureScore.
 * Equality here is tenantId plus reportRefreshDate.
 */
using System;
using System.Collections.Generic;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;
using NHibernate.Mapping.ByCode;
using System.Linq;
using Newtonsoft.Json;
using Zalmevan.Common.Extensions;

namespace Zalmevan.Office365.Operations.Reporter.MicrosoftGraph.ReportObject
{
    /// <summary>
    /// TenantSecureScores model
    /// </summary>
    public class TenantSecureScores : UsageReport
    {
        #region Properties

        public virtual int? licensedUserCount { get; set; }
        public virtual int? activeUserCount { get; set; }
        public virtual double? secureScore { get; set; }
        public virtual int? maxSecureScore { get; set; }
        public virtual double? identityScore { get; set; }
        public virtual double? accountScore { get; set; }
        public virtual double? dataScore { get; set; }
        public virtual double? deviceScore { get; set; }
        public virtual double? appsScore { get; set; }
        /// <summary>
        /// Each t_ string holds the JSON text of the list beside it; PreTransform fills it, and it
        /// stays null when the list is null.
        /// </summary>
        public virtual string t_enabledServices { get; set; }
        public virtual List<Object> enabledServices { get; set; }
        public virtual string t_controlScores { get; set; }
        public virtual List<Object> controlScores { get; set; }
        public virtual DateTime createdDate { get; set; }
        /// <summary>
        /// Newtonsoft.Json reads and writes this property under the JSON name tenantId, so the JSON
        /// name and the C# name differ.
        /// </summary>
        [JsonProperty("tenantId")]
        public virtual Guid? tenantGuid { get; set; }
        /// <summary>
        /// Private and initialised to false; once PreTransform has run, it is set so later calls
        /// skip the date and JSON work.
        /// </summary>
        private bool isTransformed { get; set; } = false;
        public virtual double averageSecureScore { get; set; }
        public virtual double averageMaxSecureScore { get; set; }
        public virtual double averageIdentityScore { get; set; }
        public virtual double averageDataScore { get; set; }
        public virtual double averageDeviceScore { get; set; }
        public virtual double averageAppsScore { get; set; }
        public virtual List<Object> averageScores { get; set; }
        public virtual string t_averageScores { get; set; }
        public virtual string id { get; set; }
        public virtual Guid azureTenantId { get; set; }
        public virtual DateTime createdDateTime { get; set; }
        public virtual double currentScore { get; set; }
        public virtual double maxScore { get; set; }
        public virtual Dictionary<string, object> vendorInformation { get; set; }
        public virtual string t_vendorInformation { get; set; }
        /// <summary>
        /// Input to Transform: each entry is a key/value map whose "basis" entry chooses which
        /// group of fields below receives its values.
        /// </summary>
        public virtual List<Dictionary<string, object>> averageComparativeScores { get; set; }
        public virtual string t_averageComparativeScores { get; set; }
        public virtual string basis { get; set; }
        /// <summary>
        /// The allTenants, totalSeats and industryTypes fields stay 0 unless Transform finds a
        /// matching entry and key.
        /// </summary>
        public virtual int allTenantsAverageScore { get; set; }
        public virtual int allTenantsDeviceScore { get; set; }
        public virtual int allTenantsDataScore { get; set; }
        public virtual int allTenantsInfrastructureScoreMax { get; set; }
        public virtual int allTenantsIdentityScore { get; set; }
        public virtual int allTenantsIdentityScoreMax { get; set; }
        public virtual int allTenantsInfrastructureScore { get; set; }
        public virtual int allTenantsAppsScore { get; set; }
        public virtual int allTenantsDataScoreMax { get; set; }
        public virtual int allTenantsDeviceScoreMax { get; set; }
        public virtual int allTenantsAppsScoreMax { get; set; }
        public virtual int totalSeatsAverageScore { get; set; }
        public virtual int totalSeatsDeviceScore { get; set; }
        public virtual int totalSeatsDeviceScoreMax { get; set; }
        public virtual int totalSeatsDataScore { get; set; }
        public virtual int totalSeatsDataScoreMax { get; set; }
        public virtual int totalSeatsIdentityScore { get; set; }
        public virtual int totalSeatsIdentityScoreMax { get; set; }
        public virtual int totalSeatsSeatSizeRangeUpperValue { get; set; }
        public virtual int totalSeatsAppsScore { get; set; }
        public virtual int totalSeatsAppsScoreMax { get; set; }
        public virtual int totalSeatsInfrastructureScore { get; set; }
        public virtual int totalSeatsInfrastructureScoreMax { get; set; }
        public virtual int totalSeatsSeatSizeRangeLowerValue { get; set; }
        public virtual int industryTypesAverageScore { get; set; }
        public virtual int industryTypesDeviceScore { get; set; }
        public virtual int industryTypesDeviceScoreMax { get; set; }
        public virtual int industryTypesDataScore { get; set; }
        public virtual int industryTypesDataScoreMax { get; set; }
        public virtual int industryTypesIdentityScore { get; set; }
        public virtual int industryTypesIdentityScoreMax { get; set; }
        public virtual int industryTypesInfrastructureScore { get; set; }
        public virtual int industryTypesInfrastructureScoreMax { get; set; }
        public virtual int industryTypesAppScore { get; set; }
        public virtual int industryTypesAppScoreMax { get; set; }
        #endregion

        #region Equals And GetHashCode
        public override bool Equals(object obj)
        {
            try
            {
                // The exact type check rejects null and instances of any subclass before the cast,
                // so the cast below cannot fail.
                if (obj == null || obj.GetType() != typeof(TenantSecureScores))
                    return false;
                TenantSecureScores p = (TenantSecureScores)obj;
                // Unlike the Teams rows, identity uses reportRefreshDate; PreTransform sets it to
                // the same day as reportDate, so after that step the two agree.
                if (p?.tenantId == tenantId && p.reportRefreshDate == reportRefreshDate)
                    return true;
            }
            catch (Exception ex)
            {
                // Any other failure is passed to Log.Exception and the method falls through to
                // false.
                Log.Exception(ex);
            }
            return false;
        }
        public override int GetHashCode()
        {
            // Hashes the same pair Equals compares, joined with "|", so equal objects hash alike.
            return string.Join("|", new List<object>() { tenantId, reportRefreshDate }).GetHashCode();
        }
        public override void Transform()
        {
            // Runs first so the dates and t_ JSON strings are set before this object is handed to
            // UpdateControlScores below.
            PreTransform();
            // foreach on a null list throws NullReferenceException; an empty list leaves every
            // comparative field at 0.
            foreach (var averageComparativeScoreItem in averageComparativeScores)
            {
                // basis is a field, so an entry without a "basis" key inherits the previous
                // entry's group. Example: the entries {basis: AllTenants, averageScore: 60} and
                // then {averageScore: 55} both land in allTenants, and the second overwrites
                // allTenantsAverageScore with 55. basis ends holding the last basis seen.
                if (averageComparativeScoreItem.ContainsKey("basis"))
                    basis = averageComparativeScoreItem["basis"].ToString();
                // Only the three basis values tested here are used; entries with any other basis
                // are skipped.
                if (basis == "AllTenants")
                {
                    if (averageComparativeScoreItem.ContainsKey("averageScore"))
                        allTenantsAverageScore = Convert.ToInt32(averageComparativeScoreItem["averageScore"]);
                    if (averageComparativeScoreItem.ContainsKey("deviceScore"))
                        allTenantsDeviceScore = Convert.ToInt32(averageComparativeScoreItem["deviceScore"]);
                    if (averageComparativeScoreItem.ContainsKey("dataScore"))
                        allTenantsDataScore = Convert.ToInt32(averageComparativeScoreItem["dataScore"]);
                    if (averageComparativeScoreItem.ContainsKey("infrastructureScoreMax"))
                        allTenantsInfrastructureScoreMax = Convert.ToInt32(averageComparativeScoreItem["infrastructureScoreMax"]);
                    if (averageComparativeScoreItem.ContainsKey("identityScore"))
                        allTenantsIdentityScore = Convert.ToInt32(averageComparativeScoreItem["identityScore"]);
                    if (averageComparativeScoreItem.ContainsKey("identityScoreMax"))
                        allTenantsIdentityScoreMax = Convert.ToInt32(averageComparativeScoreItem["identityScoreMax"]);
                    if (averageComparativeScoreItem.ContainsKey("infrastructureScore"))
                        allTenantsInfrastructureScore = Convert.ToInt32(averageComparativeScoreItem["infrastructureScore"]);
                    if (averageComparativeScoreItem.ContainsKey("dataScoreMax"))
                        allTenantsDataScoreMax = Convert.ToInt32(averageComparativeScoreItem["dataScoreMax"]);
                    if (averageComparativeScoreItem.ContainsKey("deviceScoreMax"))
                        allTenantsDeviceScoreMax = Convert.ToInt32(averageComparativeScoreItem["deviceScoreMax"]);
                    if (averageComparativeScoreItem.ContainsKey("appsScoreMax"))
                        allTenantsAppsScoreMax = Convert.ToInt32(averageComparativeScoreItem["appsScoreMax"]);
                    if (averageComparativeScoreItem.ContainsKey("appsScore"))
                        allTenantsAppsScore = Convert.ToInt32(averageComparativeScoreItem["appsScore"]);
                }
                else if (basis == "TotalSeats") {
                    if (averageComparativeScoreItem.ContainsKey("averageScore"))
                        totalSeatsAverageScore = Convert.ToInt32(averageComparativeScoreItem["averageScore"]);
                    if (averageComparativeScoreItem.ContainsKey("deviceScore"))
                        totalSeatsDeviceScore = Convert.ToInt32(averageComparativeScoreItem["deviceScore"]);
                    if (averageComparativeScoreItem.ContainsKey("deviceScoreMax"))
                        totalSeatsDeviceScoreMax = Convert.ToInt32(averageComparativeScoreItem["deviceScoreMax"]);
                    if (averageComparativeScoreItem.ContainsKey("dataScore"))
                        totalSeatsDataScore = Convert.ToInt32(averageComparativeScoreItem["dataScore"]);
                    if (averageComparativeScoreItem.ContainsKey("dataScoreMax"))
                        totalSeatsDataScoreMax = Convert.ToInt32(averageComparativeScoreItem["dataScoreMax"]);
                    if (averageComparativeScoreItem.ContainsKey("identityScore"))
                        totalSeatsIdentityScore = Convert.ToInt32(averageComparativeScoreItem["identityScore"]);
                    if (averageComparativeScoreItem.ContainsKey("identityScoreMax"))
                        totalSeatsIdentityScoreMax = Convert.ToInt32(averageComparativeScoreItem["identityScoreMax"]);
                    if (averageComparativeScoreItem.ContainsKey("seatSizeRangeUpperValue"))
                        totalSeatsSeatSizeRangeUpperValue = Convert.ToInt32(averageComparativeScoreItem["seatSizeRangeUpperValue"]);
                    if (averageComparativeScoreItem.ContainsKey("appsScore"))
                        totalSeatsAppsScore = Convert.ToInt32(averageComparativeScoreItem["appsScore"]);
                    if (averageComparativeScoreItem.ContainsKey("appsScoreMax"))
                        totalSeatsAppsScoreMax = Convert.ToInt32(averageComparativeScoreItem["appsScoreMax"]);
                    if (averageComparativeScoreItem.ContainsKey("seatSizeRangeLowerValue"))
                        totalSeatsSeatSizeRangeLowerValue = Convert.ToInt32(averageComparativeScoreItem["seatSizeRangeLowerValue"]);
                    if (averageComparativeScoreItem.ContainsKey("infrastructureScore"))
                        totalSeatsInfrastructureScore = Convert.ToInt32(averageComparativeScoreItem["infrastructureScore"]);
                    if (averageComparativeScoreItem.ContainsKey("infrastructureScoreMax"))
                        totalSeatsInfrastructureScoreMax = Convert.ToInt32(averageComparativeScoreItem["infrastructureScoreMax"]);
                }
                else if (basis == "IndustryTypes")
                {
                    if (averageComparativeScoreItem.ContainsKey("averageScore"))
                        industryTypesAverageScore = Convert.ToInt32(averageComparativeScoreItem["averageScore"]);
                    if (averageComparativeScoreItem.ContainsKey("deviceScore"))
                        industryTypesDeviceScore = Convert.ToInt32(averageComparativeScoreItem["deviceScore"]);
                    if (averageComparativeScoreItem.ContainsKey("dataScore"))
                        industryTypesDataScore = Convert.ToInt32(averageComparativeScoreItem["dataScore"]);
                    if (averageComparativeScoreItem.ContainsKey("infrastructureScoreMax"))
                        industryTypesInfrastructureScoreMax = Convert.ToInt32(averageComparativeScoreItem["infrastructureScoreMax"]);
                    if (averageComparativeScoreItem.ContainsKey("identityScore"))
                        industryTypesIdentityScore = Convert.ToInt32(averageComparativeScoreItem["identityScore"]);
                    if (averageComparativeScoreItem.ContainsKey("identityScoreMax"))
                        industryTypesIdentityScoreMax = Convert.ToInt32(averageComparativeScoreItem["identityScoreMax"]);
                    if (averageComparativeScoreItem.ContainsKey("infrastructureScore"))
                        industryTypesInfrastructureScore = Convert.ToInt32(averageComparativeScoreItem["infrastructureScore"]);
                    if (averageComparativeScoreItem.ContainsKey("dataScoreMax"))
                        industryTypesDataScoreMax = Convert.ToInt32(averageComparativeScoreItem["dataScoreMax"]);
                    if (averageComparativeScoreItem.ContainsKey("deviceScoreMax"))
                        industryTypesDeviceScoreMax = Convert.ToInt32(averageComparativeScoreItem["deviceScoreMax"]);
                    if (averageComparativeScoreItem.ContainsKey("appsScoreMax"))
                        industryTypesAppScoreMax = Convert.ToInt32(averageComparativeScoreItem["appsScoreMax"]);
                    if (averageComparativeScoreItem.ContainsKey("appsScore"))
                        industryTypesAppScore = Convert.ToInt32(averageComparativeScoreItem["appsScore"]);
                }
            }
            // The call receives this object as well as tenantId; its sums, read under the four
            // keys below, overwrite any category scores that came with the payload.
            var controlScoresSum = TenantSecureScoresControlScores.UpdateControlScores(tenantId, this);
            dataScore = controlScoresSum["DataScore"];
            deviceScore = controlScoresSum["DeviceScore"];
            appsScore = controlScoresSum["AppsScore"];
            identityScore = controlScoresSum["IdentityScore"];    
            // Convert.ToInt32 throws on overflow and rounds a fractional sum half to even before
            // it is stored in the nullable int.
            maxSecureScore = Convert.ToInt32(SecureScoreControlProfiles.GetMaxScoreSum(tenantId));   
            // Nullable addition: if any category is null the total is null; otherwise, for
            // example, 10.5 + 20 + 5 + 30 gives 65.5.
            secureScore = dataScore + deviceScore + appsScore + identityScore;
        }

        /// <summary>
        /// Repeated calls, including the one from each Transform, do nothing after the first, so
        /// the dates and JSON strings reflect the values present on that first call.
        /// </summary>
        public override void PreTransform() {
            if (!isTransformed) {
                // .Date drops the time of day, so a snapshot created at 14:30 is dated midnight of
                // that day; an unset createdDateTime gives DateTime.MinValue.
                reportDate = createdDateTime.Date;
                reportRefreshDate = createdDateTime.Date;
                // The ?. leaves each t_ string null when its list is null instead of throwing.
                t_controlScores = controlScores?.ToJsonString();
                t_enabledServices = enabledServices?.ToJsonString();
                t_averageScores = averageScores?.ToJsonString();
                isTransformed = true;
            }
        }
        #endregion
    }
}
