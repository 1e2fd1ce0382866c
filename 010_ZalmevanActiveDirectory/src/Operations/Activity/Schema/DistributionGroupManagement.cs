/*
 * Distribution-group audit record that adds nothing to GroupManagement except its own type.
 */
namespace Zalmevan.ActiveDirectory.Operations.Activity.Schema
{
    public class DistributionGroupManagement:GroupManagement
    {
        public DistributionGroupManagement() { }
    }
}
