/*
 * Declares a data-free marker attribute that may be applied only to properties.
 */
using System;

namespace Zalmevan.ProductCore.Essentials.CommonSettings.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class UniqueProperty : System.Attribute
    {
        public UniqueProperty() { }
    }
}
