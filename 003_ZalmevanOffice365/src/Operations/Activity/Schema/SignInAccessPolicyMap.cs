/*
 * Maps SignInAccessPolicy to the table named O365Audit_ plus its underscore-cased class name, with
 * a three-part composite key and plain columns.
 */
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class SignInAccessPolicyMap : ClassMapping<SignInAccessPolicy>
    {
        public static string tableName = $"O365Audit_{StringUtil.CamelCaseToUnderscroreCase(typeof(SignInAccessPolicy).Name)}";
        public SignInAccessPolicyMap()
        {
            Table(tableName);
            // The key columns match the fields that Equals and GetHashCode use. NHibernate
            // identifies composite-key entities through those overrides, so the key here and those
            // methods must change together.
            ComposedId(map =>
            {
                map.Property(x => x.tenantId);
                map.Property(x => x.id, mapping => { mapping.Length(4001); });
                map.Property(x => x.policyId, mapping => { mapping.Length(4001); });
            });

            Property(x => x.policyGuid);
            Property(x => x.policyName, mapping => { mapping.Length(4001); });
            Property(x => x.conditionalAccessPolicyResultStatus);
            Property(x => x.conditionsSatisfied);
            Property(x => x.blockedSignIn);
            Property(x => x.failedToAccessRequirement);
        }
    }
}
