using System;

namespace Zalmevan.Common.Constants
{
    /// <summary>
    /// The text shown for an enum value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class DisplayStringAttribute : Attribute
    {
        public string DisplayString { get; set; }
    }
}
