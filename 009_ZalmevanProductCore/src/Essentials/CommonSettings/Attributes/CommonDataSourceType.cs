/*
 * Class attribute that stores one Type, given to its constructor, in LeadingSourceType for
 * reflection readers.
 */
using System;

namespace Zalmevan.ProductCore.Essentials.CommonSettings.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CommonDataSourceType : System.Attribute
    {
        public Type LeadingSourceType { get; set; }
        public CommonDataSourceType(Type type)
        {
            LeadingSourceType = type;
        }
    }
}
