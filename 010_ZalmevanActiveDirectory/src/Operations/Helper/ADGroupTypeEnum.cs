/*
 * Group-type values as ints: each security group is int.MinValue plus its distribution value, e.g.
 * Global 2 becomes -2147483648 + 2 = -2147483646.
 */
namespace Zalmevan.ActiveDirectory.Operations.Helper
{
    public enum ADGroupTypeEnum
    {
        SecurityGroup_DomainLocal = -2147483644,
        SecurityGroup_Global = -2147483646,
        SecurityGroup_Universal = -2147483640,
        SecurityGroup_BuiltinLocal = -2147483643,
        DistributionGroup_DomainLocal = 4,
        DistributionGroup_Global = 2,
        DistributionGroup_Universal = 8
    }
}
