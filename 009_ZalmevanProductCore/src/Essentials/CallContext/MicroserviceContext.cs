/*
 * Holds the per-call product scope, a list of product ids, plus an optional JSON-serialized target
 * resource, stored through DroidCallContext's LogicalSetData. When LogicalGetData returns null,
 * GetCurrentContext builds a context from MicroserviceManager.GetData. ForProduct, ForPlugin and
 * NotSet replace the stored context explicitly. A context is marked set only when it is given at
 * least one product id, and only a single id yields a current product id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Delegation;
using Zalmevan.ProductCore.MicroserviceManagement;
using Zalmevan.ProductCore.MicroserviceManagement.Data;
using Zalmevan.ProductCore.MicroserviceManagement.InstallationLevel;
using Zalmevan.ProductCore.MicroserviceManagement.Resource;

namespace Zalmevan.ProductCore.Essentials.CallContext
{
    public class MicroserviceContext : DroidCallContext<MicroserviceContext>
    {
        public List<int> productIds = new List<int>();

        public string targetResource;

        private  RequestedResource _requestedResource;

        public  RequestedResource requestedResource
        {
            get
            {
                // Only a ConfigurationProfileResource is cached. Any other resource type returns
                // null here and is parsed again on the next access.
                if (_requestedResource != null) return _requestedResource;

                if (targetResource.IsNullOrEmpty()) return null;
                
                // This first parse reads only resourceType, which decides the concrete type for
                // the full parse.
                RequestedResource smallResource = targetResource.DeserializeFromJson<RequestedResource>();
                
                if (smallResource.resourceType == "ConfigurationProfileInfo")
                {
                    _requestedResource = targetResource.DeserializeFromJson<ConfigurationProfileResource>();
                    // resourceClassType records the concrete type used for the full parse.
                    _requestedResource.resourceClassType = typeof(ConfigurationProfileResource);
                }

                return _requestedResource;
            }
        }

        public static MicroserviceContext GetCurrentContext()
        {
            var context=LogicalGetData();
            //the getdata finds the threadLocal which might not have been set
            return context ?? SetClientMicroserviceContext();
        }

        public MicroserviceContext()
        {

        }
        

        /// <summary>
        /// Copies the product ids (null becomes empty) through the params constructor, which
        /// registers the new instance, then copies targetResource onto that same instance.
        /// </summary>
        private MicroserviceContext(MicroserviceContext clientContext) : this(clientContext.productIds?.ToArray() ?? new int[0])
        {
            targetResource = clientContext.targetResource;
        }

        /// <summary>
        /// This constructor is for server execution for controllers
        /// </summary>
        /// <param name="productIds"></param>
        private MicroserviceContext(params int[] productIds)
        {
            // IsSet becomes true only when at least one id is given. Otherwise it is not assigned
            // here.
            this.productIds = productIds.ToList();
            // it is considered that by default all are network requests are in context
            if (this.productIds.Any()) IsSet = true;

            LogicalSetData(this);
        }

        public static MicroserviceContext SetClientMicroserviceContext()
        {
            var attribute = MicroserviceManager.GetData();
            // The data from MicroserviceManager is copied into a new context, which its
            // constructor registers as current.
            return new MicroserviceContext(attribute);
        }

        //this should be called at the expensive place of the application like controllers or scheduled tasks
        // the context needs to be cleared before executing each background jobs, because advance schedule caching may be there
        
        public static MicroserviceContext ForProduct(params int[] productIds)
        {
            return new MicroserviceContext(productIds);
        }

        public static MicroserviceContext ForPlugin(string pluginName)
        {
            var rootProduct = ServiceStatus.GetRootProductInfo(pluginName);

            // When the plugin has no root product, the context is cleared to NotSet.
            if (rootProduct != null)
            {
                return new MicroserviceContext(rootProduct.ServiceId);
            }
            return NotSet();
        }

        public static MicroserviceContext NotSet()
        {
            var instance=new MicroserviceContext
            {
                IsSet = false
            };
            LogicalSetData(instance);
            return instance;
        }

        public int GetCurrentProductId(int defaultValue = 0)
        {
            try
            {
                if (productIds.Any())
                {
                    // Example: [5] gives 5, while [] or [5, 7] give defaultValue.
                    if(productIds.Count==1)
                    return productIds.First();
                }
            }
            catch (Exception e)
            {
                Log.Exception(e, null, true);
            }
            return defaultValue;
        }

        /// <summary>
        /// With zero or several product ids, this looks up id 0.
        /// </summary>
        public MicroserviceInfo GetCurrentProductInfo() => MicroserviceConfigCache.GetMicroserviceById(GetCurrentProductId());

        public int GetCurrentOrDefaultInstallationProductId()
        {
            // Same single-id rule, but it falls back to the installation's default product id
            // instead of 0.
            return GetCurrentProductId(MicroserviceConfigCache.defaultInstallationProductId);
        }

        public string GetProductIdsHashString()
        {
            if(productIds==null || productIds.Count==0) return string.Empty;
            
            // Example: [3, 8] gives "3|8". Order is kept, so [8, 3] gives a different string.
            return string.Join("|", productIds);
        }
    }
}
