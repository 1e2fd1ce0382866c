using System;

namespace Zalmevan.Common.Constants
{
    /// <summary>
    /// Display data of a ComparisonOperator member; Name is the text shown for it in filters.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ComparisonOperatorMetaAttribute : Attribute
    {
        public string Name { get; set; }
    }
}
