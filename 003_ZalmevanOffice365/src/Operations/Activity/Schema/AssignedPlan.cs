/*
 * Carries one assigned service plan from an audit record as public fields, with CapabilityStatus
 * checked against the constants in CapabilityStatusType.
 */
using Zalmevan.Common.Utils;
using Newtonsoft.Json;
using System;
using Zalmevan.Common.Extensions;
using NPOI.XSSF.Streaming.Values;
using Npgsql;
using Zalmevan.ProductCore.Persistence;
using static Zalmevan.Common.Utils.StringUtil;
using Zalmevan.Configurations;
using System.Runtime.CompilerServices;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class AssignedPlan
    {
        public Guid SubscribedPlanId;
        public string ServiceInstance;
        /// <summary>
        /// Holds the raw number; only 0 and 2 have named constants here, so other values pass
        /// through without a name.
        /// </summary>
        public int CapabilityStatus;
        public DateTime AssignedTimeStamp;
        public Guid ServicePlanId;

        /// <summary>
        /// CapabilityStatus numbers as the audit record gives them (the numbering of
        /// Msol.Data.SubscriptionStatus).
        /// </summary>
        public static class CapabilityStatusType
        {
            public const int Enabled = 0;
            public const int Suspended = 2;
        }
    }
}
