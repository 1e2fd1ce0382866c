/*
 * Holds the inputs of a dynamic model, namely its primary parent and the join constraints for each
 * secondary model, and derives hashes that identify the combination of models. GetInputInfoHash
 * joins primaryParent and the constraint keys with '|'; parent A with keys B and C gives 'A|B|C'.
 * GetInputInfoHashByOrder hashes the parent order stored in PersistentModelRelationCache instead.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Zalmevan.Common.Extensions;

namespace Zalmevan.ProductCore.AutomatedDataCollection
{
    public class DynamicTableInputInfo
    {
        public string persistentModel;
        public string primaryParent;
        public Dictionary<string, Dictionary<string, string>> constraints = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// The result depends on the order in which constraints.Keys yields the keys, so the same
        /// models in a different order produce a different hash.
        /// </summary>
        public int GetInputInfoHash()
        {
            var persistentNames = constraints.Keys.ToList();
            persistentNames.Insert(0, primaryParent);
            return string.Join("|", persistentNames).GetHashCode();
        }

        public int GetInputInfoHashByOrder()
        {
            var persistentNames = new List<string>();

            foreach (var persistentModelName in PersistentModelRelationCache.GetParentPersistentModels(persistentModel))
            {
                persistentNames.Add(persistentModelName);
            }
            return string.Join("|", persistentNames).GetHashCode();
        }

        public List<string> getPersistentModelsByOrder()
        {
            var persistentNames = constraints.Keys.ToList();
            persistentNames.Insert(0, primaryParent);
            return persistentNames;
        }
    }
}
