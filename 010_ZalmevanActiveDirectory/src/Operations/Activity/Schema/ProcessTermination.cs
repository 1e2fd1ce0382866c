/*
 * Process-exit records reuse ProcessCreation's fields, Transform and identity unchanged.
 */
using NHibernate.Mapping.ByCode.Conformist;
using Zalmevan.Common.Utils;

namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class ProcessTermination : ProcessCreation
    {

    }
}
