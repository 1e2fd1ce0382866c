/*
 * Builds the view name from the row type's name, run through CamelCaseToUnderscroreCase and
 * prefixed with O365Audit_.
 */
using Zalmevan.Common.Utils;


using NHibernate;

using Npgsql;
using Zalmevan.Office365.Operations.Activity.Schema;
using Zalmevan.Common.Extensions;
using Zalmevan.Office365.Operations.Activity;

namespace Zalmevan.Office365.Operations.Activity.Schema
{
    public class MicrosoftTeamsWithUserDetailViewMap
    {
        /// <summary>
        /// viewName is a public static field that is not readonly, so any caller can reassign it.
        /// </summary>
        public static string viewName = $"O365Audit_{typeof(MicrosoftTeamsWithUserDetailView).Name.CamelCaseToUnderscroreCase()}";
        public static bool CreateView(long partitionId = -1)
        {
            return true;
        }
    }
}
