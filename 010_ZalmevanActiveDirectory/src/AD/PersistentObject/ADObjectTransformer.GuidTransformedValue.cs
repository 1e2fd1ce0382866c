/*
 * Defines a nested value type inside the ADObjectTransformer partial class that pairs an object
 * name with its object class as two public string fields.
 */
using Zalmevan.ActiveDirectory.AD.PersistentObject;
using Zalmevan.ActiveDirectory.Constants;
using Zalmevan.Common;
using Zalmevan.Common.Constants;
using Zalmevan.Common.Utils;
using Zalmevan.ProductCore.Essentials.Caching;
using Zalmevan.ProductCore.Essentials.Constants;
using Zalmevan.ProductCore.Essentials.Security;
using Zalmevan.ProductCore.Persistence;
using Microsoft.ApplicationInsights.DataContracts;
using NHibernate;
using NHibernate.Criterion;
using Npgsql.Internal;
using System.Collections.Concurrent;
using System.ComponentModel.Design.Serialization;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.AccountManagement;
using System.Net.Sockets;
using System.Reflection.Metadata;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using static Zalmevan.ActiveDirectory.Constants.ADCommonFunctions;
using static Zalmevan.ActiveDirectory.AD.PersistentObject.ADObjectTransformer;
using System.Net.Mail;



namespace Zalmevan.ActiveDirectory.AD.PersistentObject
{
    public partial class ADObjectTransformer : ADDirectoryObject
    {
        /// <summary>
        /// As a struct it is copied on assignment, and a default instance has both string fields
        /// set to null until they are assigned.
        /// </summary>
        public struct guidTransFormedValue
        {
            public string ObjectName;
            public string ObjectClass;
        }
    }
}
