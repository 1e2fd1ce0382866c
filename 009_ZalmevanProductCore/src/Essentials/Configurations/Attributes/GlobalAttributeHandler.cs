/*
 * Declares an empty marker attribute that can only be put on properties and carries no data.
 */
using Zalmevan.Common;
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using System;
using System.Collections.Concurrent;

namespace Zalmevan.ProductCore.Essentials.Configurations.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class GlobalAttributeHandler : System.Attribute
    { }
}
