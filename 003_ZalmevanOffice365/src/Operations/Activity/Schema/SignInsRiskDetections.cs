/*
 * Holds one sign-in risk detection record as read from Microsoft Graph, with code and coordinate
 * fields that Transform derives from the raw strings and the nested location. Transform is meant
 * to run once after the raw fields are filled, before the record is stored. Two records count as
 * equal when TenantId and id match, and GetHashCode agrees with that rule.
 */
using Zalmevan.Common.Utils;
using Microsoft.Graph;
using System;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class SignInsRiskDetections
    {
        public virtual int TenantId { get; set; }
        public virtual string id { get; set; }
        public virtual string requestId { get; set; }
        public virtual string correlationId { get; set; }
        public virtual string riskType { get; set; }
        public virtual long riskTypeCode { get; set; }
        public virtual string riskEventType { get; set; }
        public virtual long riskEventTypeCode { get; set; }
        public virtual string userId { get; set; }
        public virtual Guid? userGuid { get; set; }
        public virtual string userDisplayName { get; set; }
        public virtual string userPrincipalName { get; set; }
        public virtual string riskState { get; set; }
        public virtual int riskStateCode { get; set; }
        public virtual string riskLevel { get; set; }
        public virtual int riskLevelCode { get; set; }
        public virtual string riskDetail { get; set; }
        public virtual int riskDetailCode { get; set; }
        public virtual string source { get; set; }
        public virtual string detectionTimingType { get; set; }
        public virtual int detectionTimingTypeCode { get; set; }
        public virtual string activity { get; set; }
        public virtual DateTime activityDateTime { get; set; }
        public virtual DateTime localDateTime { get; set; }
        public virtual DateTime detectedDateTime { get; set; }
        public virtual DateTime lastUpdatedDateTime { get; set; }
        public virtual string additionalInfo { get; set; }
        public virtual SignInLocation location { get; set; }
        public virtual string city { get; set; }
        public virtual string state { get; set; }
        public virtual string countryOrRegion { get; set; }
        public virtual double? latitude { get; set; }
        public virtual double? longitude { get; set; }
        public virtual int riskResolvedTime { get; set; }
        public virtual DateTime insertTime { get; set; }

        /// <summary>
        /// Derives every computed field from the raw ones and stamps insertTime with the current
        /// UTC time.
        /// </summary>
        public virtual void Transform()
        {
            // The Guid constructor throws on a null or badly formed userId; the failure is only
            // logged and userGuid keeps its earlier value.
            try
            {
                userGuid = new Guid(userId);
            }
            catch (Exception)
            {
                Log.Warn("Exception occurred in Risk Detections");
            }

            // Each string is parsed against its enum with UnknownFutureValue passed as the
            // fallback.
            riskDetailCode = EnumUtil.intEnumParser<RiskDetail>(riskDetail, RiskDetail.UnknownFutureValue);
            riskStateCode = EnumUtil.intEnumParser<RiskState>(riskState, RiskState.UnknownFutureValue);
            // This ORs into the existing riskTypeCode instead of assigning it, so any bits already
            // set are kept.
            riskTypeCode |= EnumUtil.longEnumParser<RiskEventTypes>(riskType, RiskEventTypes.UnknownFutureValue);
            riskEventTypeCode = EnumUtil.longEnumParser<RiskEventTypes>(riskEventType, RiskEventTypes.UnknownFutureValue);
            riskLevelCode = EnumUtil.intEnumParser<RiskLevel>(riskLevel, RiskLevel.UnknownFutureValue);
            detectionTimingTypeCode = EnumUtil.intEnumParser<DetectionTimingType>(detectionTimingType, DetectionTimingType.UnknownFutureValue);
            insertTime = DateTime.UtcNow;

            // City, state and country are copied only when a location is present; otherwise they
            // keep their earlier values. Coordinates also need geoCoordinates.
            if (location != null)
            {
                city = location.city;
                state = location.state;
                countryOrRegion = location.countryOrRegion;

                if (location.geoCoordinates != null)
                {
                    latitude = location.geoCoordinates.latitude;
                    longitude = location.geoCoordinates.longitude;
                }

            }

            // ToLocalTime treats an Unspecified kind as UTC and returns a Local kind value
            // unchanged.
            localDateTime = activityDateTime.ToLocalTime();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            SignInsRiskDetections i = (SignInsRiskDetections)obj;
            if (TenantId == i.TenantId
                && id == i.id)
                return true;
            else
                return false;
        }

        public override int GetHashCode()
        {
            // Joins the tenant number and id as text, so TenantId 12 with id "3ab" hashes "123ab".
            // A null id concatenates as an empty string.
            return (TenantId.ToString() + id).GetHashCode();
        }
    }
}
