/*
 * Holds six Identity members and supplies the NHibernate component mapping that stores them inline
 * in an owning entity's table. GetComponentMapAction returns a lambda that maps each member as a
 * nested Identity component. Each nested call gets the caller's prefix followed by
 * FirstCharToUpper of the member name, so every resulting column name carries both parts.
 */
using System.Linq.Expressions;
using Zalmevan.Common.Utils;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping.ByCode.Conformist;

namespace Zalmevan.Office365.SharePoint.Operations.SharePointPermissionReporting.Collections
{
    public class IdentitySet
    {
        public Identity application { get; set; }
        public Identity device { get; set; }
        public Identity user { get; set; }
        public Identity group { get; set; }
        public Identity siteUser { get; set; }
        public Identity siteGroup { get; set; }

        /// <summary>
        /// Column names come only from prefix, so an entity that maps two IdentitySet components
        /// needs a different prefix for each, or their columns coincide.
        /// </summary>
        public static System.Action<IComponentMapper<IdentitySet>> GetComponentMapAction(string prefix = "IdentitySet")
        {
            return y =>
            {
                y.Component(x => x.application, Identity.GetComponentMapAction(prefix + StringUtil.FirstCharToUpper("application")));
                y.Component(x => x.device, Identity.GetComponentMapAction(prefix + StringUtil.FirstCharToUpper("device")));
                y.Component(x => x.siteUser, Identity.GetComponentMapAction(prefix + StringUtil.FirstCharToUpper("siteUser")));
                y.Component(x => x.siteGroup, Identity.GetComponentMapAction(prefix + StringUtil.FirstCharToUpper("siteGroup")));
                y.Component(x => x.user, Identity.GetComponentMapAction(prefix + StringUtil.FirstCharToUpper("user")));
                y.Component(x => x.group, Identity.GetComponentMapAction(prefix + StringUtil.FirstCharToUpper("group")));
            };
        }
    }
}
