/*
 * An audit record type that adds nothing to FileSystem and inherits all its fields and behavior.
 */
namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class KernelObject : FileSystem
    {

    }
}
