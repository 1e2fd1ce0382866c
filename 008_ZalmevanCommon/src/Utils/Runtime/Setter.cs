/*
 * Declares the contract for writing a value to a named property of an object.
 */
namespace Zalmevan.Common.Utils.Runtime;

public abstract class Setter
{
    public abstract void Set(object obj, string propertyName, object value);
}
