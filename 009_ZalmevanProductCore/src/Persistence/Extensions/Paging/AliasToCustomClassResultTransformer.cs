/*
 * Builds result objects of a given type from projected query rows, copying each aliased column
 * into the property with the same name. Aliases with no matching writable property are skipped,
 * and TransformList returns the list unchanged. The generic subclass only fixes the target type at
 * compile time.
 */
using NHibernate.Transform;
using System;
using System.Collections;
using System.Reflection;

namespace Zalmevan.ProductCore.Persistence.Extensions.Paging
{
    public class AliasToCustomClassResultTransformer : IResultTransformer
    {
        private readonly Type _type;

        public AliasToCustomClassResultTransformer(Type type)
        {
            this._type = type;
        }

        public virtual IList TransformList(IList collection)
        {
            return collection;
        }

        public virtual object TransformTuple(object[] tuple, string[] aliases)
        {
            // The target type needs a parameterless constructor.
            object result = Activator.CreateInstance(_type);
            Type classType = _type;
            for (int i = 0; i < aliases.Length; i++)
            {
                string aliase = aliases[i];
                PropertyInfo pi = classType.GetProperty(aliase, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                Type PropertyType = pi?.PropertyType;
                if (pi != null && pi.CanWrite)
                {
                    object value = tuple[i];
                    if (value != null)
                    {
                        // Property types whose name contains BitArrayDynamic are built through a
                        // constructor that takes the raw value, and a null value becomes an
                        // instance built from the string "null"; any other null leaves the
                        // property at its default.
                        if (PropertyType.Name.Contains("BitArrayDynamic"))
                        {
                            value = Activator.CreateInstance(PropertyType, value);
                        }
                        pi.SetValue(result, value, null);
                    }
                    else if (value == null && PropertyType.Name.Contains("BitArrayDynamic"))
                    {
                        value = Activator.CreateInstance(PropertyType, "null");
                        pi.SetValue(result, value, null);
                    }
                }
            }
            return result;
        }
    }

    public class AliasToCustomClassResultTransformer<T> : AliasToCustomClassResultTransformer
    {
        public AliasToCustomClassResultTransformer() : base(typeof(T))
        {

        }
    }
}
