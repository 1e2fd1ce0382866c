/*
 * Security group events reuse GroupManagement's fields and behavior without changes.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class SecurityGroupManagement : GroupManagement
    {

    }
}
