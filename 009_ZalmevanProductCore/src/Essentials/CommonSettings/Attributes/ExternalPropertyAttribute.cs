/*
 * Marker attribute for properties, applied to ProductUser.AccountId; it holds no data.
 */
using System;

namespace Zalmevan.ProductCore.Essentials.CommonSettings.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ExternalPropertyAttribute : System.Attribute
    {
        public ExternalPropertyAttribute() { }
    }
}
