/*
 * Class attribute that lists related types. The constructor arguments are stored as a HashSet, so
 * a type passed twice appears once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevan.ProductCore.Essentials.CommonSettings.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class IdenticalTypesAttribute : System.Attribute
    {
        public HashSet<Type> IdenticalTypes { get; set; }

        public IdenticalTypesAttribute(params Type[] types)
        {
            IdenticalTypes = types.ToHashSet();
        }
    }
}
