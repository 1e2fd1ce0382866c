/*
 * Marker attribute for properties only; it carries no data.
 */
using System;

namespace Zalmevan.ProductCore.Essentials.CommonSettings.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class BaseProperty : System.Attribute
    {
        public BaseProperty() { }
    }
}
