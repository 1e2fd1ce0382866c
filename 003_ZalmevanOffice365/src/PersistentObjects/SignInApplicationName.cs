/*
 * Persists a lookup from application Guid to display name and reads the whole table back as a
 * dictionary. addApplicationName fills an instance and inserts it as one row, while
 * getApplicationName projects only the two columns and builds the map.
 */
using System;
using System.Collections;
using NHibernate.Mapping.ByCode.Conformist;
using System.Collections.Generic;
using System.Linq;
using Zalmevan.Common.Utils;
using Zalmevan.Office365.PersistentObjects;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;

namespace Zalmevan.Office365.PersistentObjects
{
    public class SignInApplicationName
    {
        public virtual Guid appId { get; set; }

        public virtual string appName { get; set; }

        public SignInApplicationName()
        {
        }

        public override bool Equals(object obj)
        {
            SignInApplicationName signInApplicationName = (SignInApplicationName)obj;
            // Identity is appId alone. A null argument makes the left side null, which never
            // equals a Guid, so the result is false.
            if (signInApplicationName?.appId == appId)
                return true;

            return false;
        }
        
         public override int GetHashCode()
        {
            // Joining a one-item list yields appId's string, so the hash agrees with Equals.
            return string.Join("|", new List<object>{appId}).GetHashCode();
        }

        public virtual void addApplicationName(Guid applicationId, string applicationName)
        {
            appId = applicationId;
            appName = applicationName;

            Log.Info($"Application : {appId} : {appName}");
            DBService.Insert(this);
        }
        
        public static Dictionary<Guid , string> getApplicationName()
        {
           
            var proj = Projections.ProjectionList()
                     .Add(Projections.Property("appId"))
                     .Add(Projections.Property("appName"));
            IList result;
            var dict = new Dictionary<Guid, string>();
            // The criteria list is fully read before the session is disposed, so the loop works on
            // rows already in memory. Each row is an object array in projection order: appId
            // first, then appName.
            using (var session = DBService.GetSession())
            {
                result = session.CreateCriteria<SignInApplicationName>()
                 .SetProjection(proj).List();
            }
            foreach (object row in result)
                {
                    object[] rowResults = (object[])row;
                    dict.Add(new Guid(rowResults[0].ToString()),rowResults[1].ToString());
                    
                }
            return dict;
         }

    }
    public class SignInApplicationNameMap : ClassMapping<SignInApplicationName> 
    {
        public SignInApplicationNameMap()
        {
            Id(x => x.appId);

            Property(x => x.appName);
        }
    }
        

}
