using Zalmevan.Configurations.Entities;
using System.Collections.Generic;
using System.Reflection;

namespace Zalmevan.ProductCore.Essentials.CollabServer
{
    /// <summary>
    /// Exposes collab methods by name so callers can invoke them through reflection.
    /// </summary>
    public interface ICollabServer
    {
        /// <summary>
        /// It gets the available Collab methods supported in environment
        /// </summary>
        Dictionary<string, MethodInfo> GetCollabMethods();
    }
}
