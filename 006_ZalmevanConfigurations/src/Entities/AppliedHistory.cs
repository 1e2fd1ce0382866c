/*
 * Pairs an orderId with an appliedOrderId and holds old and current license values side by side
 * with owner details. Instances compare and hash by that pair of ids only, so sets and
 * dictionaries treat two records with the same pair as one. UpdateLicenseDetails refreshes the
 * current-side values from a LicenseDetails object.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;

namespace Zalmevan.Configurations.Entities
{
    public class AppliedHistory
    {
        public virtual Guid orderId { get; set; }
        public virtual Guid appliedOrderId { get; set; }
        public virtual DateTime createdTime { get; set; }
        public virtual bool isActivated { get; set; }
        public virtual string firstName { get; set; }
        public virtual string lastName { get; set; }
        public virtual string payerEmail { get; set; }
        public virtual string installationId { get; set; }
        public virtual string paymentDate { get; set; }
        public virtual DateTime startDate { get; set; }
        public virtual DateTime endDate { get; set; }
        public virtual string oldLicenseComponents { get; set; }
        public virtual string licenseComponents { get; set; }
        public virtual string oldPurchaseUnits { get; set; }
        public virtual string purchaseUnits { get; set; }
        public virtual string licensedProductPacks { get; set; }
        public virtual string oldLicensedProductPacks { get; set; }
        public virtual int tokensPurchased { get; set; }
        public virtual int oldTokensPurchased { get; set; }
        public virtual DateTime updatedTime { get; set; }
        public virtual string category { get; set; }


        /// <summary>
        /// Starts the four DateTime members at SqlDateTime.MinValue, the smallest value SQL
        /// Server's datetime type accepts, instead of DateTime's default, which that type rejects.
        /// </summary>
        public AppliedHistory()
        {
            createdTime = (DateTime)SqlDateTime.MinValue;
            updatedTime = (DateTime)SqlDateTime.MinValue;
            startDate = (DateTime)SqlDateTime.MinValue;
            endDate = (DateTime)SqlDateTime.MinValue;
        }
        public override bool Equals(object obj)
        {
            var ap = (AppliedHistory)obj;
            // A null argument makes ap?.appliedOrderId null, which never equals a Guid, so the
            // result is false and ap.orderId is not reached.
            if (ap?.appliedOrderId == this.appliedOrderId && ap.orderId == this.orderId)
                return true;
            return false;
        }
        public override int GetHashCode()
        {
            // Hashes the text form of both Guids joined by a pipe, the same two keys Equals
            // compares, so equal records always hash alike.
            return string.Join("|", new List<object> { appliedOrderId, orderId })
                .GetHashCode();
        }

        /// <summary>
        /// Copies current-side values only; the old* fields, purchaseUnits, category, both ids and
        /// the created and updated times are left as they were. licenseDetails must not be null.
        /// </summary>
        public virtual void UpdateLicenseDetails(LicenseDetails licenseDetails) {

            isActivated = licenseDetails.isActivated;
            firstName = licenseDetails.firstName;
            lastName = licenseDetails.lastName;
            payerEmail = licenseDetails.payerEmail;
            installationId = licenseDetails.installationId;
            paymentDate = licenseDetails.paymentDate;
            startDate = licenseDetails.startDate;
            endDate = licenseDetails.endDate;
            licenseComponents = licenseDetails.licenseComponents;
            licensedProductPacks = licenseDetails.licensedProductPacks;
            tokensPurchased = licenseDetails.tokensPurchased;
        }
    }
}
