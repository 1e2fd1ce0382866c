/*
 * Holds the application owner view's name as a static field, derived once from the
 * AzureApplicationOwnerView type when the class is first used and returned by that type's
 * GetTableName.
 */
using Zalmevan.Common.Extensions;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Persistence;
using Zalmevan.Office365.Configurations;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using Zalmevan.ProductCore.Essentials.Wrappers;
using HtmlAgilityPack;
using NHibernate;
using System.Security.Claims;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class AzureApplicationOwnerViewMap
    {
        public static string viewName = DirectoryObject.GetTableName(typeof(AzureApplicationOwnerView));
    }
}
