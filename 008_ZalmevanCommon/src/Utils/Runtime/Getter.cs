/*
 * Declares the contract for reading a named property value from an object.
 */
using System.Linq.Expressions;

namespace Zalmevan.Common.Utils.Runtime;

public abstract class Getter
{
    public abstract object Get(object obj, string propertyName);
}
