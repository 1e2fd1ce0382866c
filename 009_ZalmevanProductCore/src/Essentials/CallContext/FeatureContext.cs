/*
 * Builds the per-call feature context (service id, feature type, item id) on top of
 * DroidCallContext and registers each instance through LogicalSetData. Create fills it only when
 * the current MicroserviceContext is set, the feature type is among the delegation-backed feature
 * types of BoardItem, and itemId is non-zero. Otherwise Create falls back to NotSet.
 * CanSkipFeatureValidation registers an unset context that carries only the skip flag.
 */
using System;
using System.Linq;
using Zalmevan.ProductCore.MicroserviceManagement.Resource;
using Zalmevan.Configurations.Enums;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.Essentials.ReportBoard.PersistentObjects;

namespace Zalmevan.ProductCore.Essentials.CallContext
{
    public class FeatureContext : DroidCallContext<FeatureContext>
    {
        /// <summary>
        /// Product id taken from the current MicroserviceContext. It is 0 when that context holds
        /// more than one product id.
        /// </summary>
        public int serviceId;
        public FeatureType featureType;
        public int itemId;

        /// <summary>
        /// this is because if the threadLocal is for stateless serialization, lightweight context will be used
        /// in that case, the current context will null potentially
        /// </summary>
        public bool canSkipFeatureValidation;

        public FeatureContext()
        {
            
        }
        
        private FeatureContext(bool canSkipFeatureValidation)
        {
            this.canSkipFeatureValidation = canSkipFeatureValidation;
            IsSet = false;
            LogicalSetData(this);
        }

        private FeatureContext(int serviceId,  FeatureType featureType, int itemId)
        {
            this.serviceId = serviceId;
            this.featureType = featureType;
            this.itemId = itemId;
            IsSet = true;
            LogicalSetData(this);
        }

        /// <summary>
        /// used from server side serialization
        /// </summary>
        /// <returns></returns>
        public static FeatureContext NotSet()
        {
            // The public constructor does not register the instance, so NotSet does it explicitly.
            var instance = new FeatureContext();
            LogicalSetData(instance);
            return instance;
        }

        //this should be called from any place of the application
        public static FeatureContext GetCurrentContext()
        {
            return DroidCallContext<FeatureContext>.GetCurrentContext();
        }

        public static FeatureContext Create(FeatureType featureType, int itemId)
        {
            if (!MicroserviceContext.GetCurrentContext().IsSet) return NotSet();
            
            
            if (!VerifyFeatureTypeSupport(featureType))
                return NotSet();

            // An itemId of 0 is treated as missing and logged as an error.
            if (itemId == default)
            {
                Log.Error("default value found for itemId");
                return NotSet();
            }

            return new FeatureContext(MicroserviceContext.GetCurrentContext().GetCurrentProductId(), featureType, itemId);
        }
        public static FeatureContext CanSkipFeatureValidation(bool canSkipFeatureValidation = true)
        {
            return new FeatureContext(canSkipFeatureValidation);
        }

        public static bool VerifyFeatureTypeSupport(FeatureType featureType)
        {
            // Takes the delegation controls available for BoardItem and keeps only those whose
            // DelegationManager entry has expandDelegationItems set.
            var supportedDelegationIds = DelegationMapping.getAvaibleDelegationControlsForType(typeof(BoardItem)).Where(x => DelegationManager.MapById[x].expandDelegationItems).ToArray();
            // Each kept delegation id is mapped to its feature type and FeatureType.None is
            // dropped, so Create never accepts None. The list is rebuilt on every call.
            var supportedFeaturesTypes = supportedDelegationIds.Select(x => DelegatedItemCache.GetFeatureTypeFromDelegationId(x)).Where(x => x != FeatureType.None).ToArray();

            return supportedFeaturesTypes.Contains(featureType);
        }
    }
}
