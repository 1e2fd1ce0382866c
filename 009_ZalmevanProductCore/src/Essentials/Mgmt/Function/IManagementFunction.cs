using System.Collections.Generic;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Function
{
    /// <summary>
    /// Function over an object: which properties to change, whether to add it, and Execute to
    /// apply.
    /// </summary>
    public interface IManagementFunction<T>
    {
        public T objectToUpdate { get; set; }
        public T targetObject { get; set; }

        public bool isObjectToBeAdded { get; set; }

        public Dictionary<string, dynamic> propertiesToBeUpdated { get; set; }

        public T Get();

        /// <summary>
        /// Returns true when the execution succeeded.
        /// </summary>
        public bool Execute();
    }

}
