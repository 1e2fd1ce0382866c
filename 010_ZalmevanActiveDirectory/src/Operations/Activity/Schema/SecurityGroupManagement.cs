using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;
using Zalmevan.ActiveDirectory.Operations.Activity.Api;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    /// <summary>
    /// All behaviour comes from GroupManagement.
    /// </summary>
    public class SecurityGroupManagement : GroupManagement
    {

    }
}
