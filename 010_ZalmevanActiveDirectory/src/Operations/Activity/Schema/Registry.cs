/*
 * Registry events reuse FileSystem's fields and behavior without changes.
 */
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class Registry : FileSystem
    {
    }
}
