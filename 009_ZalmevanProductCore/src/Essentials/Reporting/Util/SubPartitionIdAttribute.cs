/*
 * Marker attributes, carrying no data, that can be placed only on properties.
 */
using System;

namespace Zalmevan.ProductCore.Essentials.Reporting.Util
{
    [AttributeUsage(AttributeTargets.Property)]
    public class SubPartitionId : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SubPartitionScope : Attribute
    {
    }
}
