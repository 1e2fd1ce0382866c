/*
 * Base type for a resource whose access is checked and whose applicable roles are listed. Both
 * operations throw until a subclass such as ConfigurationProfileResource overrides them.
 */
using Zalmevan.ProductCore.Essentials.Configurations.ConfigurationProfile;
using System;
using System.Collections.Generic;

namespace Zalmevan.ProductCore.MicroserviceManagement.Resource
{
    public class RequestedResource
    {

        public string resourceType { get; set; }

        public Type resourceClassType { get; set; }


        /// <summary>
        /// Throws NotImplementedException unless a subclass overrides it.
        /// </summary>
        public virtual bool VerifyAccess()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Throws NotImplementedException unless a subclass overrides it.
        /// </summary>
        public virtual Dictionary<ConfigurationProfileType, List<int>> ListRoles()
        {
            throw new NotImplementedException();
        }
    }
}
