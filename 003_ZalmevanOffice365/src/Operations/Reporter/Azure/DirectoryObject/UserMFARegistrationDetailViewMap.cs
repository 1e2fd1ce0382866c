/*
 * Exposes viewName, computed once by the static initializer from DirectoryObject.GetTableName for
 * the UserMFARegistrationDetailView type, and CreateView, which reports success as a bool.
 */
using System;
using NHibernate;
using NHibernate.Mapping.ByCode;
using NHibernate.Mapping;
using Zalmevan.ProductCore.Essentials.Wrappers.BitArrayWrappers;
using Zalmevan.ProductCore;
using Zalmevan.Common.Utils;
using HtmlAgilityPack;
using Zalmevan.ProductCore.Essentials.CustomUserTypes.GenericT;
using NHibernate.SqlCommand;
using Zalmevan.Common.Utils;
using System.Data.Common;
using Zalmevan.Configurations;
using Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject;
using Zalmevan.ProductCore.Essentials.CustomUserTypes;

namespace Zalmevan.Office365.Operations.Reporter.Azure.DirectoryObject
{
    public class UserMFARegistrationDetailViewMap
    {
        public static string viewName = DirectoryObject.GetTableName(typeof(UserMFARegistrationDetailView));

        /// <summary>
        /// Any exception that reaches the catch is logged through Log.Exception with a null second
        /// argument and turns the result into false.
        /// </summary>
        public static bool CreateView(long partitionId = -1)
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                Zalmevan.Common.Utils.Log.Exception(ex, null);
                return false;
            }
        }
    }
}
