/*
 * Builds a per-tenant summary of assigned plans from raw records. Each record becomes a
 * LicenseAssigned stored under its service GUID. Its service type id sets one bit in the active
 * mask or in the disabled mask, and also in the suspended mask when its status is "Suspended".
 */
using Zalmevan.Common;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using System;
using System.Collections.Generic;

namespace Zalmevan.Office365.DataContracts
{
    public class AssignedPlanCollectionInfo
    {
        public Dictionary<Guid, LicenseAssigned> assignedPlans;
        public BitArrayDynamic<LicenseHoldingType> licenseValueMask, disabledLicenses, suspendedLicenses;
        public AssignedPlanCollectionInfo(int tenantId, object[] data)
        {
            licenseValueMask = new BitArrayDynamic<LicenseHoldingType>();
            disabledLicenses = new BitArrayDynamic<LicenseHoldingType>();
            suspendedLicenses = new BitArrayDynamic<LicenseHoldingType>();
            assignedPlans = new Dictionary<Guid, LicenseAssigned>();
            // Bit positions count down from the top of the mask: service type id t sets bit
            // GetLength() - t - 1. If the length were 64, type 0 would map to bit 63 and type 5 to
            // bit 58, so all three masks built here share one layout.
            int licenseBitLength = BitArrayDynamic<LicenseHoldingType>.GetLength();
            foreach (object record in data)
            {
                LicenseAssigned assignedPlan = new LicenseAssigned(tenantId, record);
                // A later record with the same service GUID replaces the earlier dictionary entry,
                // but the bits the earlier record set stay set.
                assignedPlans[assignedPlan.serviceGuid] = assignedPlan;
                if (assignedPlan.capabilityStatus)
                {
                    licenseValueMask.Set(licenseBitLength - assignedPlan.serviceTypeId - 1, true);
                }
                else
                {
                    disabledLicenses.Set(licenseBitLength - assignedPlan.serviceTypeId - 1, true);
                }
                // Suspension is checked apart from capability status, so a suspended plan also
                // sits in either the active mask or the disabled mask.
                if (assignedPlan.status.Equals("Suspended"))
                {
                    suspendedLicenses.Set(licenseBitLength - assignedPlan.serviceTypeId - 1, true);
                }
            }
        }
        /// <summary>
        /// Leaves every collection empty but non-null.
        /// </summary>
        public AssignedPlanCollectionInfo()
        {
            assignedPlans = new Dictionary<Guid, LicenseAssigned>();
            licenseValueMask = new BitArrayDynamic<LicenseHoldingType>();
            disabledLicenses = new BitArrayDynamic<LicenseHoldingType>();
            suspendedLicenses = new BitArrayDynamic<LicenseHoldingType>();
        }
    }
}
