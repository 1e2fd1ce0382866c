/*
 * Records one link from a persistent model to a parent model, with parentOrder as the parent's
 * position. Equality and hashing use only the two names, matching the composite key in the
 * mapping, so links that differ only in parentOrder count as equal.
 */
using System;
using Zalmevan.ProductCore.Persistence;
using NHibernate.Criterion;
using Zalmevan.Common.Utils;
using Zalmevan.Common.Extensions;
using Zalmevan.Common;
using Zalmevan.ProductCore.AutomatedDataCollection;

namespace Zalmevan.ProductCore.AutomatedDataCollection{
    public class PersistentModelRelation{
        public virtual string persistentModel {get;set;}
        public virtual string parentPersistentModel {get;set;}
        public virtual int parentOrder {get;set;}

        public PersistentModelRelation(){
                
        }
        public override int GetHashCode(){
            // The "|" keeps pairs such as ("ab","c") and ("a","bc") from producing the same
            // string.
            return (persistentModel + "|"+  parentPersistentModel).GetHashCode(); 
        }

        public override bool Equals(Object obj){
            if(obj == null)
                return false;

            var persistentModelRelation = (PersistentModelRelation)obj;
            return persistentModel == persistentModelRelation.persistentModel && parentPersistentModel == persistentModelRelation.parentPersistentModel;             
        }
    }
}
