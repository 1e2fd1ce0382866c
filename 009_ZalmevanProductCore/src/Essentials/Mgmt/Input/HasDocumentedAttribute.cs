using System;

namespace Zalmevan.ProductCore.Essentials.Mgmt.Input
{
    /// <summary>
    /// Marks a class or method whose behaviour is written up in the product's documentation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class HasDocumentedAttribute : Attribute
    {
    }
}
